// Stand-in for the Unity engine's Resources and TextAsset: a resource NAME is the file
// Resources/NAME.* under the working folder.
using System.IO;

namespace UnityEngine
{
    public class Object
    {
    }

    public class TextAsset : Object
    {
        public string text { get; private set; }

        public TextAsset(string text) { this.text = text; }
    }

    public static class Resources
    {
        public static Object Load(string path)
        {
            string folder = Path.Combine("Resources", Path.GetDirectoryName(path));
            if (!Directory.Exists(folder)) return null;
            string[] files = Directory.GetFiles(folder, Path.GetFileName(path) + ".*");
            return files.Length > 0 ? new TextAsset(File.ReadAllText(files[0])) : null;
        }
    }
}
