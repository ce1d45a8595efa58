/// <summary>
/// Two log severities, INF and ERR, with fixed values 0 and 1.
/// </summary>
public enum LogLevel
{
    INF = 0,
    ERR = 1,
}
