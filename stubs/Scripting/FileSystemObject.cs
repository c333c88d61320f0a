// Stand-in for the Windows Script Runtime's FileSystemObject (ProgID "Scripting.FileSystemObject"),
// a COM class that is not to be had here. It holds just the members that WriteSubstInstDir calls,
// working on real files. Paths are Windows paths: a backslash is read as the separator.
using System;
using System.IO;
using System.Text;

namespace Scripting
{
    public class FileSystemObject
    {
        private static String LocalPath(Object path)
        {
            return System.Convert.ToString(path).Replace('\\', System.IO.Path.DirectorySeparatorChar);
        }

        public bool FileExists(Object path)
        {
            return File.Exists(LocalPath(path));
        }

        // iomode 1 reads, 2 writes over the whole file; without create only an existing file opens.
        // format 0 (TristateFalse) is single-byte text, read and written back byte for byte;
        // any other is Unicode.
        public TextStream OpenTextFile(Object path, int iomode, bool create, int format)
        {
            bool writing = iomode == 2;
            FileMode mode = writing ? (create ? FileMode.Create : FileMode.Truncate)
                : (create ? FileMode.OpenOrCreate : FileMode.Open);
            return new TextStream(new FileStream(LocalPath(path), mode, writing ? FileAccess.Write : FileAccess.Read),
                format == 0 ? Encoding.Latin1 : Encoding.Unicode);
        }

        // 0 is the Windows folder, which Windows names in the windir environment variable; where
        // that is unset, the path is empty.
        public Folder GetSpecialFolder(int folder)
        {
            if (folder != 0)
                throw new ArgumentException("Only the Windows folder (0) is known.", nameof(folder));
            return new Folder(Environment.GetEnvironmentVariable("windir") ?? "");
        }
    }

    public class Folder
    {
        public String Path { get; }

        public Folder(String path)
        {
            Path = path;
        }

        // Path is the folder's default property, so the folder converts to its path.
        public override String ToString()
        {
            return Path;
        }
    }

    public class TextStream
    {
        private readonly FileStream stream;
        private readonly Encoding encoding;

        public TextStream(FileStream stream, Encoding encoding)
        {
            this.stream = stream;
            this.encoding = encoding;
        }

        public String ReadAll()
        {
            using (StreamReader reader = new StreamReader(stream, encoding, false, -1, true))
                return reader.ReadToEnd();
        }

        public void Write(String text)
        {
            stream.Write(encoding.GetBytes(text));
        }

        public void Close()
        {
            stream.Dispose();
        }
    }
}
