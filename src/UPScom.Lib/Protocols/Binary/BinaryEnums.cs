namespace UPScom.Lib.Protocols.Binary;

/// <summary>
/// Enum errors of communications with UPS
/// </summary>
public enum TransferErrors
{
    /// <summary>
    /// Values are not contiguous: 2, 6 and 8 to 14 are unused. Packet_Complete marks success,
    /// though it sits among the errors.
    /// </summary>
    No_Error = 0,
    Invalid_Start_Byte = 1,
    Invalid_Packet_Size = 3,
    Invalid_Stop_Byte = 4,
    Time_Out = 5,
    Invalid_Command = 7,
    Packet_Complete = 15
}

/// <summary>
/// Enum current state of communications protocol parser
/// </summary>
public enum TransferStates
{
    /// <summary>
    /// Nothing (0) is the state before parsing starts. The remaining states follow the packet
    /// order: start byte, size, command index, command number, data, stop byte.
    /// </summary>
    Nothing = 0,
    Wait_For_Start_Byte = 1,
    Wait_For_Packet_Size = 2,
    Wait_For_Cmd_Index = 3,
    Wait_For_Cmd_Number = 4,
    Wait_For_Data = 5,
    Wait_For_Stop_Byte = 6
}
