"""Stand-in for the RAA2S425x Python driver (r_drv_raa2s425x, not served here).

A simulated chip on its board: the chip's three memories (Nvm, Shadow, OutMem) and the tool's
virtual copy of them, the named fields of ../fields.json (register fields and the tool's settings),
the diffs a read leaves between chip and virtual copy, and each procedure the plug-in calls. Every
call works on that state from its inputs; the sensor is the Device's bridge_mv_per_v,
temperature_c and bridge_kohm, and link_up False makes the board stop answering.
"""
import configparser
import json
import math
import os
import re

with open(os.path.join(os.path.dirname(os.path.dirname(__file__)), "fields.json"), encoding="utf-8") as _file:
    _DATA = json.load(_file)

SH = "Shadow.ApplCfg."
OUT = "OutMem.OutMem."
REGISTERS = _DATA["registers"]
SETTINGS = _DATA["settings"]
for _name, _reg in REGISTERS.items():
    _match = re.match(r"(\w+)\.\w+\.Rx([0-9A-F]{4})\.", _name)
    _reg["mem"], _reg["word"] = _match.group(1), int(_match.group(2), 16)


def _clamp(value, low, high):
    return max(low, min(high, value))


def _limits(reg):
    width = reg["bits"][1]
    return (-(1 << (width - 1)), (1 << (width - 1)) - 1) if reg.get("signed") else (0, (1 << width) - 1)


def _get_bits(words, reg):
    lsb, width = reg["bits"]
    value = (words[reg["word"]] >> lsb) & ((1 << width) - 1)
    return value - (1 << width) if reg.get("signed") and value >= 1 << (width - 1) else value


def _put_bits(words, reg, value):
    lsb, width = reg["bits"]
    mask = (1 << width) - 1
    words[reg["word"]] = (words[reg["word"]] & ~(mask << lsb)) | ((int(value) & mask) << lsb)


def _number(value):
    """Numbers given as text (as the tool's fields pass them) become int or float."""
    if isinstance(value, str):
        try:
            return int(value)
        except ValueError:
            try:
                return float(value)
            except ValueError:
                return value
    return value


def _default_memory(mem):
    words = [0] * _DATA["memories"][mem]
    for reg in REGISTERS.values():
        if reg["mem"] == ("Shadow" if mem == "Nvm" else mem):
            _put_bits(words, reg, reg["default"])
    return words


class Device:
    """The chip on its board, with the simulated sensor at its input."""

    def __init__(self, part_number, hardware_revision):
        self.part_number = part_number
        self.hardware_revision = hardware_revision
        self.link_up = True
        self.bridge_mv_per_v = 1.0
        self.temperature_c = 25.0
        self.bridge_kohm = 5.0
        nvm = _default_memory("Nvm")
        for name, value in _DATA["chip_nvm"].items():
            _put_bits(nvm, REGISTERS[name], value)
        self.mem = {"Nvm": nvm, "Shadow": list(nvm), "OutMem": [0] * _DATA["memories"]["OutMem"]}
        self.supply = 0.0
        self.command_mode = False
        self.running = False
        self.analog_interface = False
        self.dac = 0

    def answer(self):
        if not self.link_up:
            raise IOError("No answer from the device: check the adapter and its cable")
        return self

    def shadow(self, name):
        return _get_bits(self.mem["Shadow"], REGISTERS[SH + name])

    def measure(self):
        """One measurement cycle with the chip's own Shadow settings; fills OutMem."""
        gain_reg = REGISTERS[SH + "Rx0005.BrsMeasPgaGainSel"]
        gain = float(gain_reg["options"][self.shadow("Rx0005.BrsMeasPgaGainSel")])
        gain_xsoc = float(REGISTERS[SH + "Rx0005.BrsMeasPgaGainSelXsoc"]["options"][self.shadow("Rx0005.BrsMeasPgaGainSelXsoc")])
        shift = (self.shadow("Rx0005.BrsMeasPgaXsocVal") - 32) * 512 if self.shadow("Rx0005.BrsMeasPgaXsocEna") else 0
        raw = _clamp(round(self.bridge_mv_per_v * gain * 16) - shift, -32768, 32767)
        cond = _clamp(round(raw * (1 + self.shadow("Rx0016.BrsGainCoeff0") / 2048) + self.shadow("Rx0011.BrsOffsCoeff0")), 0, 32767)
        t = self.temperature_c
        on = lambda ena, value: value if self.shadow("Rx0003." + ena) else 0
        results = {
            "Rx0001.CondRsltBrs": cond, "Rx000F.MeasRsltBrsMsw": raw, "Rx0011.MeasRsltBrsAzMsw": raw - 16,
            "Rx0002.CondRsltTAzc": on("TMeasEna", round((t + 40) * 128)), "Rx0013.MeasRsltT": on("TMeasEna", round(t * 100)),
            "Rx0012.MeasRsltTAz": on("TMeasEna", round(t * 100) - 20), "Rx0003.CondRsltPtatAzc": on("PtatMeasEna", round((t + 50) * 128)),
            "Rx0014.MeasRsltPtatAz": on("PtatMeasEna", round(2000 + 40 * t)),
            "Rx0008.CondRsltBrsc": on("BrscMeasEna", _clamp(round(self.bridge_kohm * 20 * 128), 0, 32767)),
            "Rx000A.CondRsltCmv": on("CmvMeasEna", self.cmv()), "Rx000B.CondRsltVddaAzc": on("VddaMeasEna", round(self.supply * 40 * 128)),
            "Rx000C.CondRsltVtbAzc": on("VtbMeasEna", round(1.2 * 100 * 128)), "Rx000D.CondRsltVdddAzc": on("VdddMeasEna", round(1.8 * 100 * 128)),
            "Rx0017.MeasRsltGain1": on("GainMeasEna", round(gain * 32)), "Rx0018.MeasRsltGain2": on("GainMeasEna", round(gain_xsoc * 32)),
            "Rx001B.MeasRsltVxAz": round(self.bridge_mv_per_v * 10),
        }
        outside = lambda value, name: not self.shadow(name + "LimMin") <= value <= self.shadow(name + "LimMax")
        status = {
            "BrsRawRng": self.shadow("Rx002C.BrsRawRngChkEna") and not 127 <= raw <= 32641,
            "BrsRng": not self.shadow("Rx002F.BrsLimMin") <= cond <= self.shadow("Rx0030.BrsLimMax"),
            "TRng": self.shadow("Rx0003.TMeasEna") and outside(results["Rx0002.CondRsltTAzc"] // 128, "Rx0031.T"),
            "PtatRng": self.shadow("Rx0003.PtatMeasEna") and outside(results["Rx0003.CondRsltPtatAzc"] // 128, "Rx0032.Ptat"),
            "Brsc": self.shadow("Rx0003.BrscMeasEna") and outside(results["Rx0008.CondRsltBrsc"] // 128, "Rx0033.Brsc"),
        }
        for name, value in results.items():
            _put_bits(self.mem["OutMem"], REGISTERS[OUT + name], value)
        for name, value in status.items():
            _put_bits(self.mem["OutMem"], REGISTERS[OUT + "Rx001F." + name + "Status"], 1 if value else 0)
        return raw

    def cmv(self):
        return round((self.supply / 2 * 50 + self.temperature_c * 0.1) * 128)

    def output_fraction(self, settings):
        """The analog output as a fraction of the supply: the DAC in command mode, else the result."""
        if self.command_mode:
            return self.dac / 4095
        self.measure()
        low, high = settings["analog_out_output_clipping_limit_min"] / 100, settings["analog_out_output_clipping_limit_max"] / 100
        return _clamp(_get_bits(self.mem["OutMem"], REGISTERS[OUT + "Rx0001.CondRsltBrs"]) / 32767, low, high)


class Raa2s425x:
    """The driver object the plug-in holds: fields, virtual memories, connection and calibration."""

    @staticmethod
    def create_device(part_number, hardware_revision):
        return Device(part_number, hardware_revision)

    def __init__(self, device):
        self.device = device
        self.vm = {mem: _default_memory(mem) for mem in _DATA["memories"]}
        self.settings = {name: setting["default"] for name, setting in SETTINGS.items()}
        self.read = {mem: list(words) for mem, words in self.vm.items()}
        self.diff_words = {mem: set() for mem in self.vm}
        self.results = {}
        self.cmv_data = []
        self.listeners = []
        self.procedures = Procedures(self)

    # Fields
    def field_names(self):
        return list(REGISTERS) + list(SETTINGS)

    def field_info(self, name):
        reg = REGISTERS.get(name)
        if reg is None:
            setting = SETTINGS[name]
            return {"display_name": name, "description": "", "options": [(o, o) for o in setting.get("options", [])],
                    "min": setting.get("min"), "max": setting.get("max"), "default": setting["default"],
                    "is_bit_set": False, "is_single_bit": False, "is_active": True}
        low, high = _limits(reg)
        return {"display_name": name.split(".")[-1], "description": reg.get("description", ""),
                "options": list(enumerate(reg.get("options", []))), "min": low, "max": high, "default": reg["default"],
                "is_bit_set": True, "is_single_bit": reg["bits"][1] == 1, "is_active": not name.endswith("reserved")}

    def get(self, name):
        reg = REGISTERS.get(name)
        return self.settings[name] if reg is None else _get_bits(self.vm[reg["mem"]], reg)

    def set(self, name, value):
        """Writes a field of the virtual copy; a register refuses a value it cannot hold."""
        value = _number(value)
        reg = REGISTERS.get(name)
        if reg is None:
            self.settings[name] = value
            self.changed([name])
            return not self.violates(name)
        low, high = _limits(reg)
        if not isinstance(value, (int, float)) or not low <= value <= high:
            return False
        _put_bits(self.vm[reg["mem"]], reg, value)
        self.changed_words(reg["mem"], [reg["word"]])
        return True

    def violates(self, name):
        info = self.field_info(name)
        value = self.get(name)
        if not isinstance(value, (int, float)) or isinstance(value, bool):
            return False
        return (info["min"] is not None and value < info["min"]) or (info["max"] is not None and value > info["max"])

    def add_listener(self, callback):
        self.listeners.append(callback)

    def changed(self, names):
        for name in names:
            for callback in self.listeners:
                callback(name)

    def changed_words(self, mem, words):
        mem = "Shadow" if mem == "Nvm" else mem
        self.changed([name for name, reg in REGISTERS.items() if reg["mem"] == mem and reg["word"] in words])

    def diffs(self):
        runs = []
        for mem, words in self.diff_words.items():
            for offset in sorted(words):
                if runs and runs[-1]["mem_type"] == mem and runs[-1]["offset"] + len(runs[-1]["vm_value"]) == offset:
                    run = runs[-1]
                else:
                    run = {"mem_type": mem, "offset": offset, "vm_value": [], "device_value": []}
                    runs.append(run)
                run["vm_value"].append(self.vm[mem][offset])
                run["device_value"].append(self.read[mem][offset])
        return runs

    # Connection
    def connect(self):
        """Powers the chip at the vdde setting; from 4.5 V on it starts (Shadow loads from NVM, one
        cycle runs), enters command mode, and its memories are read."""
        device = self.device.answer()
        device.supply = float(self.settings["vdde"])
        if device.supply >= 4.5:
            device.mem["Shadow"] = list(device.mem["Nvm"])
            device.measure()
        self.procedures.enter_command_mode()
        self.settings["board_firmware_version"] = _DATA["board"]["firmware_version"]
        self.changed(["board_firmware_version"])
        if device.command_mode:
            for mem in self.vm:
                self.procedures.read_memory(mem)
        return True

    def power_off(self):
        device = self.device.answer()
        device.supply, device.command_mode, device.running = 0.0, False, False
        self.settings["is_in_command_mode"] = False
        self.changed(["is_in_command_mode"])

    def probe(self):
        self.device.answer()
        self.settings["board_firmware_version"] = _DATA["board"]["firmware_version"]
        self.changed(["board_firmware_version"])
        return list(_DATA["board"]["adapters"])

    # Dumps of the virtual memories
    def dump_memory(self, path, file_format, memory_type):
        if file_format != "ini":
            raise ValueError(f"Unknown dump format {file_format}")
        dump = configparser.ConfigParser()
        dump[memory_type] = {f"0x{i:04X}": f"0x{word:04X}" for i, word in enumerate(self.vm[memory_type])}
        with open(path, "w", encoding="utf-8") as file:
            dump.write(file)

    def load_dump(self, path):
        dump = configparser.ConfigParser()
        if not dump.read(path, encoding="utf-8") or not dump.sections():
            raise ValueError(f"{path} is not a memory dump")
        mem = dump.sections()[0]
        words = {int(key, 16): int(value, 16) for key, value in dump[mem].items()}
        for offset, word in words.items():
            self.vm[mem][offset] = word
        self.changed_words(mem, list(words))
        return f"Loaded {len(words)} words into the virtual {mem} memory"

    # Calibrations
    def calibrate(self, CalibrationType):
        getattr(self, "_calibrate_" + CalibrationType)()

    def _calibrate_Bridge(self):
        s = self.settings
        needed = ["P1T0", "P2T0"] + ["P3T0", "P4T0"][:["Linear", "Quadratic", "Cubic"].index(s["calibration_nonlinearity_option"])]
        needed += [f"P{p}T{t}" for t in range(1, ["None", "Linear", "Quadratic", "Cubic"].index(s["calibration_temperature_compensation_option"]) + 1) for p in (1, 2)]
        missing = [point for point in needed if s[point] is None]
        if missing or s["P1T0"] == s["P2T0"]:
            s["calibration_output_string"] = f"Result = 1\r\nPoints not measured or equal: {', '.join(missing or ['P1T0', 'P2T0'])}"
        else:
            offset, gain = self.get(SH + "Rx0011.BrsOffsCoeff0"), 1 + self.get(SH + "Rx0016.BrsGainCoeff0") / 2048
            (m1, t1), (m2, t2) = [((s[p + "T0"] - offset) / gain, s[p + "Target"] * 32767 / 100) for p in ("P1", "P2")]
            new_gain = (t2 - t1) / (m2 - m1)
            coefficients = {"Rx0011.BrsOffsCoeff0": round(t1 - new_gain * m1), "Rx0016.BrsGainCoeff0": round((new_gain - 1) * 2048)}
            if not all(self.set(SH + name, value) for name, value in coefficients.items()):
                s["calibration_output_string"] = f"Result = 2\r\nCoefficients out of range: {coefficients}"
            else:
                s["calibration_output_string"] = "Result = 0\r\n" + "\r\n".join(f"{n} = {v}" for n, v in coefficients.items())
        self.changed(["calibration_output_string"])

    def _calibrate_AnalogFrontEnd(self):
        span = float(self.settings["signal_span"])
        gains = [float(g) for g in REGISTERS[SH + "Rx0005.BrsMeasPgaGainSel"]["options"]]
        fits = [i for i, g in enumerate(gains) if 0 < span * g * 16 <= 32767 * 0.8]
        if not fits:
            raise ValueError(f"No gain fits a signal span of {span} mV/V")
        best = max(fits, key=lambda i: gains[i])
        resolution = 12 + math.ceil(math.log2(32767 * 0.8 / (span * gains[best] * 16)))
        if resolution > 15:
            raise ValueError(f"Maximum allowed ADC resolution of 15 bits is exceeded ({resolution} bits) for a signal span of {span} mV/V\r\n")
        for name, value in (("Rx0005.BrsMeasPgaGainSel", best), ("Rx0005.BrsMeasPgaGainSelXsoc", min(best, 15)),
                            ("Rx0005.BrsMeasPgaXsocEna", 0), ("Rx0004.BrsMeasAdcMsbRsl", 2),
                            ("Rx0004.BrsMeasAdcLsbRsl", resolution - 12), ("Rx0004.BrsMeasAdcLsb2Rsl", 2)):
            self.set(SH + name, value)

    def _calibrate_DigitalZoom(self):
        if self.settings["P1T0"] is None or self.settings["P2T0"] is None or self.settings["P1T0"] == self.settings["P2T0"]:
            raise ValueError("Measure two different points P1T0 and P2T0 first")
        span = abs(self.settings["P2T0"] - self.settings["P1T0"])
        zoom = _clamp(int(math.log2(32767 / span)), 0, 15)
        self.set(SH + "Rx000C.BrsMeasZoom", zoom)
        # Back to mV/V through the PGA gain, the 16 counts and the gain coefficient that measure applies.
        gain = float(REGISTERS[SH + "Rx0005.BrsMeasPgaGainSel"]["options"][self.get(SH + "Rx0005.BrsMeasPgaGainSel")])
        self.set("signal_span", round(span / (gain * 16 * (1 + self.get(SH + "Rx0016.BrsGainCoeff0") / 2048)), 2))

    def _calibrate_DacTargets(self):
        s = self.settings
        if s["analog_out_reading_low"] is None or s["analog_out_reading_high"] is None or s["analog_out_reading_low"] == s["analog_out_reading_high"]:
            raise ValueError("Read the analog output at both DAC points first")
        low, high = [s[f"analog_out_reading_{end}"] / self.device.supply * 100 for end in ("low", "high")]
        dac_low, dac_high = s["analog_out_set_dac_min"], s["analog_out_set_dac_max"]
        clip_low, clip_high = s["analog_out_output_clipping_limit_min"], s["analog_out_output_clipping_limit_max"]
        for point, share in (("P1Target", 0.1), ("P2Target", 0.9), ("P3Target", 0.4), ("P4Target", 0.6)):
            level = clip_low + share * (clip_high - clip_low)
            self.set(point, round(dac_low + (level - low) * (dac_high - dac_low) / (high - low), 2))

    def _calibrate_Brsc(self):
        values = [v for name, v in self.results.items() if name.startswith("brsc_with_gain_")]
        if not values:
            raise ValueError("No BRSC measurement with gain")
        self.set(SH + "Rx0033.BrscLimMin", _clamp(min(values) // 128 - 10, 0, 255))
        self.set(SH + "Rx0033.BrscLimMax", _clamp(max(values) // 128 + 10, 0, 255))

    def _calibrate_CMVCoefficients(self):
        if len(self.cmv_data) < 2:
            raise ValueError("Acquire the initial and at least one more CMV point first")
        (t0, c0), (t1, c1) = self.cmv_data[0], self.cmv_data[-1]
        slope = (c1 - c0) / (t1 - t0) if t1 != t0 else 0
        self.vm["Shadow"][0x1E], self.vm["Shadow"][0x1F] = c0 & 0xFFFF, round(slope * 100) & 0xFFFF
        self.changed_words("Shadow", [0x1E, 0x1F])

    def _calibrate_CMVLimits(self):
        if not self.cmv_data:
            raise ValueError("Acquire CMV data first")
        values = [c // 128 for _, c in self.cmv_data]
        self.set(SH + "Rx0036.CmvLimMin", _clamp(min(values) - 10, 0, 255))
        self.set(SH + "Rx0036.CmvLimMax", _clamp(max(values) + 10, 0, 255))

    def _calibrate_AFEGainCheck(self):
        for n in (1, 2):
            measured = self.get(f"{OUT}Rx00{16 + n}.MeasRsltGain{n}") // 32
            if measured == 0:
                raise ValueError("Measure the AFE gains first (GainMeasEna)")
            self.set(f"gain_{n}_lim_max", min(1023, measured + 20))
            self.set(f"{SH}Rx00{33 + n}.Gain{n}LimMin", max(0, measured - 20))


class Procedures:
    """The chip procedures; each needs the board to answer, most need command mode."""

    def __init__(self, driver):
        self.driver = driver

    def _command_mode(self):
        device = self.driver.device.answer()
        if not device.command_mode:
            raise RuntimeError("The device is not in command mode")
        return device

    def _set_mode(self, command_mode):
        device = self.driver.device.answer()
        device.command_mode = command_mode and device.supply >= 4.5
        device.running = not device.command_mode and device.supply >= 4.5
        self.driver.settings["is_in_command_mode"] = device.command_mode
        self.driver.changed(["is_in_command_mode"])

    def enter_command_mode(self):
        self._set_mode(True)

    def enter_normal_mode(self):
        self._set_mode(False)

    def switch_analog_interface(self, is_analog):
        self.driver.device.answer().analog_interface = bool(is_analog)

    def read_memory(self, memory, offset=0, count=None):
        """Reads the chip; each word that differs from the virtual copy is a diff."""
        device = self._command_mode()
        driver = self.driver
        for i in range(offset, offset + (len(device.mem[memory]) - offset if count is None else count)):
            driver.read[memory][i] = device.mem[memory][i]
            (driver.diff_words[memory].add if device.mem[memory][i] != driver.vm[memory][i] else driver.diff_words[memory].discard)(i)

    def overwrite_virtual_memory(self, memory, offset=0, count=None):
        """Copies what the last read found into the virtual copy."""
        driver = self.driver
        words = [i for i in driver.diff_words[memory] if offset <= i < (len(driver.vm[memory]) if count is None else offset + count)]
        for i in words:
            driver.vm[memory][i] = driver.read[memory][i]
            driver.diff_words[memory].discard(i)
        driver.changed_words(memory, words)

    def read_output_without_write(self):
        """Reads OutMem straight into the virtual copy; a running chip measures again first."""
        device = self.driver.device.answer()
        if device.running:
            device.measure()
        self.driver.vm["OutMem"] = list(device.mem["OutMem"])
        self.driver.changed_words("OutMem", range(len(device.mem["OutMem"])))

    def start_meas_cycle(self, avg_count=0, enable_zooming=1, disable_main_meas_rep=1):
        device = self._command_mode()
        if not 0 <= int(avg_count) <= 16:
            raise ValueError(f"Averaging count {avg_count} is outside 0 to 16")
        device.measure()
        self.driver.read["OutMem"] = list(device.mem["OutMem"])
        self.driver.diff_words["OutMem"] = set(range(len(device.mem["OutMem"])))
        self.overwrite_virtual_memory("OutMem")

    def start_cycle_shadow(self, cycles):
        device = self._command_mode()
        device.running = True
        device.measure()

    def stop_run(self):
        self.driver.device.answer().running = False

    def run_xsoc_adj(self):
        """Sweeps XSOC from the start selection; fits when a step leaves the raw bridge result near zero."""
        device = self._command_mode()
        driver = self.driver
        start, count = int(driver.settings["runXsocAdjStrtSel"]), int(driver.settings["runXsocAdjCnt"])
        saved = list(device.mem["Shadow"])
        names, fits = [], False
        for i in range(8):
            result = None
            if i <= count and start + i <= 63:
                _put_bits(device.mem["Shadow"], REGISTERS[SH + "Rx0005.BrsMeasPgaXsocEna"], 1)
                _put_bits(device.mem["Shadow"], REGISTERS[SH + "Rx0005.BrsMeasPgaXsocVal"], start + i)
                result = device.measure()
                fits = fits or abs(result) <= 8192
            driver.settings[f"run_xsoc_adj_results{i}"] = result
            names.append(f"run_xsoc_adj_results{i}")
        device.mem["Shadow"] = saved
        driver.changed(names)
        return fits

    def start_meas_brsc(self, recipient_name, pga_gain=None, temperature_recipient_name=None):
        device = self._command_mode()
        self.driver.results[recipient_name] = _clamp(round(device.bridge_kohm * 20 * 128 * (float(pga_gain) if pga_gain else 1.0)), 0, 32767)
        if temperature_recipient_name is not None:
            self.driver.results[temperature_recipient_name] = round((device.temperature_c + 40) * 128)

    def acquire_initial_cmv_data(self):
        device = self._command_mode()
        self.driver.cmv_data = [(device.temperature_c, device.cmv())]

    def acquire_cmv_data(self, t=None, p=None):
        device = self._command_mode()
        self.driver.cmv_data.append((float(t) if t is not None else device.temperature_c, device.cmv()))

    def apply_afe_gain_check_setting(self):
        device = self._command_mode()
        if device.running:
            raise RuntimeError("Stop the measurement cycle before applying the AFE gain check")
        for word in (0x03, 0x34, 0x35):
            device.mem["Shadow"][word] = self.driver.vm["Shadow"][word]

    def write_shadow(self, offset=0, count=None):
        device = self._command_mode()
        driver = self.driver
        end = len(device.mem["Shadow"]) if count is None else offset + count
        for i in range(offset, end):
            device.mem["Shadow"][i] = driver.read["Shadow"][i] = driver.vm["Shadow"][i]
            driver.diff_words["Shadow"].discard(i)
        return ""

    def copy_shadow_to_nvm(self):
        device = self._command_mode()
        device.mem["Nvm"] = list(device.mem["Shadow"])

    def copy_nvm_to_shadow(self):
        device = self._command_mode()
        device.mem["Shadow"] = list(device.mem["Nvm"])

    def analog_read(self, count, metadata=None):
        """Reads the analog output with the adapter's ADC (12 bits on rsense, else 10)."""
        device = self.driver.device.answer()
        if int(count) <= 0:
            raise ValueError("At least one sample is needed")
        if not device.command_mode and not device.analog_interface:
            raise RuntimeError("The analog interface is off")
        fraction = device.output_fraction(self.driver.settings)
        bits = 12 if self.driver.settings["adapter_name"] == "rsense" else 10
        if metadata is not None:
            self.driver.set(metadata, round(fraction * device.supply, 3))
        return round(fraction * ((1 << bits) - 1))

    def set_dac(self, value):
        device = self._command_mode()
        if not 0 <= int(value) <= 4095:
            raise ValueError(f"DAC value {value} is outside 0 to 4095")
        device.dac = int(value)
