/*
 * Defines the fixed list of mount diagnostic definitions that the empty report is built from. Each
 * entry passes eight values positionally to MountDiagnosticDefinition: a snake_case key, a display
 * label, a group heading, a short command string, a value kind, a unit, an integer and a scope
 * tag. The order matters beyond display. MountDiagnosticReport.Empty walks the array with Select
 * and gives each entry its position as the field Index, so a report's fields line up with this
 * array slot by slot.
 */
using System.Collections.Immutable;

namespace QuavaNor.DraroDex.Domain;

/// <summary>
/// A static holder whose only state is the single read-only array, so every caller sees the same
/// entries in the same order.
/// </summary>
public static class MountDiagnosticCatalog
{
    /// <summary>
    /// The array holds 49 entries in eight groups, and each group's entries sit next to each other,
    /// so walking it in order yields one unbroken run per heading. Positions are significant:
    /// firmware becomes Index 0 in MountDiagnosticReport.Empty, and dual_axis, after six
    /// Identification and fifteen Temperatures entries, becomes Index 21. Inserting or removing an
    /// entry shifts every later index, while appending keeps existing ones. The unit is empty for
    /// text and bool kinds. The last argument is one of any, q2024, special, large_hps or dds. The
    /// field is readonly and ImmutableArray cannot change in place, so the list is fixed at run
    /// time.
    /// </summary>
    public static readonly ImmutableArray<MountDiagnosticDefinition> Fields =
    [
        new("firmware", "Firmware", "Identification", "GVN", "version", "", 0, "any"),
        new("model", "Mount model", "Identification", "GVP", "text", "", 0, "any"),
        new("controller", "Controller", "Identification", "GVZ", "text", "", 20909, "any"),
        new("hardware_id", "Hardware ID", "Identification", "GETID", "id", "", 20911, "any"),
        new("construction", "Geometry / construction / hemisphere / homing", "Identification", "GCFG", "config", "", 30205, "any"),
        new("auto_on", "Automatic power on", "Identification", "GAPO", "power", "", 30205, "q2024"),

        new("driver_a", "RA/Az motor driver", "Temperatures", "GTMP1", "number", "°C", 20300, "any"),
        new("driver_b", "DEC/Alt motor driver", "Temperatures", "GTMP2", "number", "°C", 20300, "any"),
        new("low_temperature", "Low-temperature condition", "Temperatures", "GTMPLT", "bool", "", 21408, "any"),
        new("motor_a", "RA/Az motor sensor", "Temperatures", "GTMP7", "number", "°C", 20300, "special"),
        new("motor_b", "DEC/Alt motor sensor", "Temperatures", "GTMP8", "number", "°C", 20300, "special"),
        new("control_box", "Control box sensor", "Temperatures", "GTMP9", "number", "°C", 20300, "special"),
        new("keypad_display", "Keypad display sensor", "Temperatures", "GTMP11", "number", "°C", 20300, "special"),
        new("keypad_pcb", "Keypad PCB sensor", "Temperatures", "GTMP12", "number", "°C", 20300, "special"),
        new("keypad_controller", "Keypad controller sensor", "Temperatures", "GTMP13", "number", "°C", 20300, "special"),
        new("heater_a", "RA/Az driver heater", "Temperatures", "GTMP15", "number", "°C", 20300, "special"),
        new("heater_b", "DEC/Alt driver heater", "Temperatures", "GTMP16", "number", "°C", 20300, "special"),
        new("overheat_a", "RA/Az motor overheat threshold", "Temperatures", "GTMPOH7", "number", "°C", 20708, "special"),
        new("overheat_b", "DEC/Alt motor overheat threshold", "Temperatures", "GTMPOH8", "number", "°C", 20708, "special"),
        new("thresholds_a", "RA/Az motor thresholds T0 / T1 / T2", "Temperatures", "GTMPTH7", "triple", "°C", 20300, "special"),
        new("thresholds_b", "DEC/Alt motor thresholds T0 / T1 / T2", "Temperatures", "GTMPTH8", "triple", "°C", 20300, "special"),

        new("dual_axis", "Dual-axis tracking", "Drive & guiding", "Gdat", "bool", "", 21309, "any"),
        new("slew_rate", "Slew rate", "Drive & guiding", "GMs", "number", "°/s", 20909, "any"),
        new("slew_min", "Minimum configurable slew rate", "Drive & guiding", "GMsa", "number", "°/s", 20909, "any"),
        new("slew_max", "Maximum configurable slew rate", "Drive & guiding", "GMsb", "number", "°/s", 20909, "any"),
        new("settle", "Slew settle time", "Drive & guiding", "Gstm", "number", "s", 20914, "any"),
        new("guide_rate", "Guide rate", "Drive & guiding", "Ggui", "number", "arcsec/s", 20911, "any"),
        new("guide_port", "Guider port enabled", "Drive & guiding", "Gge", "bool", "", 30100, "any"),
        new("speed_correction", "Guide speed correction", "Drive & guiding", "GSC", "bool", "", 0, "any"),

        new("meridian_tracking", "Meridian tracking limit", "Limits & flip", "Glmt", "limit", "°", 21100, "any"),
        new("meridian_slew", "Meridian slew limit", "Limits & flip", "Glms", "limit", "°", 21100, "any"),
        new("altitude_min", "Minimum altitude", "Limits & flip", "Go", "angle", "°", 0, "any"),
        new("altitude_max", "Maximum altitude", "Limits & flip", "Gh", "angle", "°", 0, "any"),
        new("unattended_flip", "Unattended flip", "Limits & flip", "Guaf", "bool", "", 21100, "any"),
        new("meridian_side", "Allowed meridian side", "Limits & flip", "GMF", "side", "", 20707, "any"),

        new("approach_mode", "Final approach mode", "Final approach", "GFAmd", "bool_hash", "", 21500, "large_hps"),
        new("approach_time", "Final approach time constant", "Final approach", "GFAtc", "number", "s", 21500, "large_hps"),
        new("approach_distance", "Final approach distance limit", "Final approach", "GFAlm", "number", "arcmin", 21500, "large_hps"),

        new("refraction", "Refraction correction", "Refraction", "GREF", "bool", "", 21000, "any"),
        new("temperature", "Temperature used by mount", "Refraction", "GRTMP", "number", "°C", 20300, "any"),
        new("pressure", "Pressure used by mount", "Refraction", "GRPRS", "number", "hPa", 20300, "any"),

        new("alignment_points", "Alignment points", "Alignment model", "getalst", "integer", "", 20815, "any"),
        new("alignment", "Alignment model parameters", "Alignment model", "getain", "alignment", "", 21518, "any"),
        new("alignment_capacity", "Maximum alignment points", "Alignment model", "getalstm", "integer", "", 30301, "any"),

        new("dds_configuration", "Loaded Direct Drive configuration", "Direct Drive", "DDcget", "text", "", 30113, "dds"),
        new("dds_passive", "Passive monitoring", "Direct Drive", "DDmonget", "bool_hash", "", 30300, "dds"),
        new("dds_axis_a", "RA/Az zero / counts / min / max", "Direct Drive", "DDlimits1", "quad", "", 30301, "dds"),
        new("dds_axis_b", "DEC/Alt zero / counts / min / max", "Direct Drive", "DDlimits2", "quad", "", 30301, "dds"),
        new("dds_active", "Active alarm IDs", "Direct Drive", "alarmlistact", "alarms", "", 30400, "dds"),
        new("dds_unack", "Unacknowledged alarm IDs", "Direct Drive", "alarmlistunack", "alarms", "", 30400, "dds")
    ];
}
