# Stand-in for the RAA2S425x Python driver package r_drv_raa2s425x: see device_abstraction/raa2s425x.py.
