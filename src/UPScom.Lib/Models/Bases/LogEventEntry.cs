namespace UPScom.Lib.Models.Bases;

/// <summary>
/// One entry of the event log file.
/// </summary>
public class LogEventEntry
{
    /// <summary>
    /// Enum.Parse is case-sensitive here, so the TYPE field must match one of these names exactly.
    /// </summary>
    public enum LogType { INFO, WARNING, OK, ERROR, EVENT }

    public LogType Type { get; set; }
    public DateTime Time { get; set; }
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Parses a line as UPSComFileLogger.WriteEvent writes it: TYPE;dd/MM/yyyy HH:mm:ss.ffff;message
    /// </summary>
    public static LogEventEntry ParseFromCsvLine(string line)
    {
        // Split into at most three fields, so a message that contains ';' stays whole in the last
        // field.
        string[] fields = line.Split(';', 3);
        return new LogEventEntry
        {
            Type = Enum.Parse<LogType>(fields[0]),
            Time = DateTime.ParseExact(fields[1], "dd/MM/yyyy HH:mm:ss.ffff", null),
            Message = fields[2]
        };
    }
}
