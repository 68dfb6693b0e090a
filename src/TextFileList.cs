/*
 * Plain value record of one file: path, directory, name, time and enabled flag.
 */
using System;

namespace PomeSche
{
    struct TextFileList
    {
        public string   FullName;
        public string   CurrentDir;
        public string   FileName;
        public DateTime Timing;
        public bool     Enable;
    }
}
