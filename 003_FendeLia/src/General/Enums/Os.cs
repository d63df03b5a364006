namespace FendeLia.General.Enums
{
    public enum Os
    {
        Windows,
        MacOs,
        Linux
    }
}
