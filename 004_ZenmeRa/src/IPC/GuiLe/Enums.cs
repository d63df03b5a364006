/*
 * Holds the Status values that StatusChangedData sends to the GUI.
 */
using FendeLia.General.Helper;

namespace ZenmeRa.IPC.GuiLe;

public class Enums
{
    public enum Status
    {
        Initiating,
        Download,
        Processing,
        Persisting,
        Done,
        Error
    }
}
