namespace WinDivertPoC.Utils;

public enum LogLevel { Debug, Info, Warn, Error }
