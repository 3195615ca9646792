/*
 * Keeps the user's PBX line, printer, file folder, call history and current login between runs as
 * per-user settings. Default is the one shared, synchronized instance. Each property reads or
 * writes the base indexer under its own name, and changes persist only once Save is called on that
 * instance.
 */
using System.Configuration;

namespace Quaratra.Properties
{
    /// <summary>The user's settings (user.config): the PBX line, printer, folder of the 1C file, call history and user.</summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue("")]
        public string PbxPhone { get => (string)this[nameof(PbxPhone)]; set => this[nameof(PbxPhone)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string PbxPassword { get => (string)this[nameof(PbxPassword)]; set => this[nameof(PbxPassword)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string PbxAddress { get => (string)this[nameof(PbxAddress)]; set => this[nameof(PbxAddress)] = value; }

        /// <summary>
        /// When nothing is stored, the default text is converted to the property's int type, so an
        /// unset port reads as 5060, while every string setting starts empty.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("5060")]
        public int PbxPort { get => (int)this[nameof(PbxPort)]; set => this[nameof(PbxPort)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string Printer { get => (string)this[nameof(Printer)]; set => this[nameof(Printer)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string TxtPath { get => (string)this[nameof(TxtPath)]; set => this[nameof(TxtPath)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string PbxCallHistory { get => (string)this[nameof(PbxCallHistory)]; set => this[nameof(PbxCallHistory)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string CurrentUser { get => (string)this[nameof(CurrentUser)]; set => this[nameof(CurrentUser)] = value; }
    }
}
