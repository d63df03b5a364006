namespace ZenmeRa.Enums;

/// <summary>
/// The numeric values travel over IPC; append new values only.
/// </summary>
public enum LeType
{
    Ldt,
    Pdf,
    So,
    Hl7
}

public enum LeFileGroup
{
}
