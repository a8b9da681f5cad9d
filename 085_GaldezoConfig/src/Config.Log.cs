/*
 * Logging settings with public setters: the level defaults to Logger.LogLevel.Info, Path starts
 * null, and rotation keeps a count of 5 with a size of 1024 * 1024, which is 1,048,576.
 */
namespace Galdezo.Config
{
    public class Log
    {
        Logger.LogLevel _level = Logger.LogLevel.Info;
        public Logger.LogLevel Level
        {
            get { return _level; }
            set { _level = value; }
        }

        string _path;
        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }

        int _rotateCount = 5;
        public int RotateCount
        {
            get { return _rotateCount; }
            set { _rotateCount = value; }
        }

        int _rotateSize = 1024 * 1024;
        public int RotateSize
        {
            get { return _rotateSize; }
            set { _rotateSize = value; }
        }
    }
}
