// Stand-in for the Windows Script Host COM library (the Windows shell is a host program, and the
// dotnet SDK builds no COM references): a shortcut is saved as an XDG .desktop entry.
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }

        string WorkingDirectory { get; set; }

        string Arguments { get; set; }

        string Description { get; set; }

        string IconLocation { get; set; }

        void Save();
    }

    public class WshShell
    {
        public object CreateShortcut(string pathLink)
        {
            return new Shortcut { FullName = pathLink };
        }

        private class Shortcut : IWshShortcut
        {
            public string FullName { get; set; }

            public string TargetPath { get; set; }

            public string WorkingDirectory { get; set; }

            public string Arguments { get; set; }

            public string Description { get; set; }

            public string IconLocation { get; set; }

            public void Save()
            {
                File.WriteAllText(FullName, "[Desktop Entry]\nType=Application\nName=" + Description + "\nExec=mono \"" + TargetPath + "\" " + Arguments + "\nPath=" + WorkingDirectory + "\n");
            }
        }
    }
}
