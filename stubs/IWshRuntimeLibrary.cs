// Stand-in for the COM interop of Windows Script Host (IWshRuntimeLibrary), which no package registry serves.
// Plain interfaces with only the members that LockAndUserSetting.CreateShortcut calls; they do no work of their own.
namespace IWshRuntimeLibrary
{
    public interface WshShell
    {
        IWshCollection SpecialFolders { get; }
        object CreateShortcut(string PathLink);
    }

    public interface IWshCollection
    {
        object Item(ref object Index);
    }

    public interface IWshShortcut
    {
        string Description { get; set; }
        string Hotkey { get; set; }
        string WorkingDirectory { get; set; }
        string TargetPath { get; set; }
        void Save();
    }
}
