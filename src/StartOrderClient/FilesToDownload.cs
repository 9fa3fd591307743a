/*
 * Holds a file name with a destination directory and path, and the shorter constructors fill in
 * defaults for whichever of the two they omit.
 */
namespace StartOrderClient
{
    public struct FilesToDownload
    {
        public FilesToDownload(string File) : this()
        {
            this.File = File; 
            // Without a destination, Directory falls back to the literal "LOCAL" and Path to an
            // empty string rather than null.
            this.Directory = "LOCAL";
            this.Path = ""; 
        }

        public FilesToDownload(string File, string DestDirectory)
            : this()
        {
            this.File = File;
            this.Directory = DestDirectory;
            this.Path = "";
        }

        public FilesToDownload(string File, string DestDirectory, string path)
            : this()
        {
            this.File = File;
            this.Directory = DestDirectory;
            this.Path = path;
        }

        public string File;
        public string Directory;
        public string Path;
    }
}
