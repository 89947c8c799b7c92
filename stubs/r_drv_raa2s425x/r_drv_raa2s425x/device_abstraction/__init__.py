# Stand-in for the driver's device_abstraction package: see raa2s425x.py.
