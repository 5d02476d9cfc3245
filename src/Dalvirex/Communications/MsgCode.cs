namespace Dalvirex.Communications
{
    /// <summary>
    /// Constants for all available codes for the communications protocol.  They are arranged in logical
    /// groups.
    /// </summary>
    public enum MsgCode
    {
        // Misc responses and commands.
        kMsgCodeCommandResponse = 1,
        /// <summary>
        /// Each value is a wire code, so renumbering or reordering members would change what is
        /// sent and break agreement with the device; numbering runs consecutively from 1.
        /// </summary>
        kMsgCodeSupplyVoltage = 2,
        kMsgCodeModel = 3,
        kMsgCodeSerialNumber = 4,
        kMsgCodeHardwareVersion = 5,
        kMsgCodeFirmwareVersion = 6,
        kMsgCodeImeiNumber = 7,

        // Settings commands.
        kMsgCodeGetProperties = 8,
        kMsgCodeGetStatus = 9,

        // Option commands.
        kMsgCodeOptions = 10,
        /// <summary>
        /// Set and get requests use separate codes from the plain options code.
        /// </summary>
        kMsgCodeSetOptions = 11,
        kMsgCodeGetOptions = 12,

        // Diagnostics.
        kMsgCodeDiagnostic = 13,
    }
}
