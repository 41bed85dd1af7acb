/*
 * Holds one upload as four values that the constructor sets once and that are read-only to
 * callers: the account, the file name, the content stream and a size supplied by the caller.
 */
using System.IO;

namespace alveLix.Api
{
    /// <summary>
    /// An uploaded file
    /// </summary>
    public class FileInfo
    {
        public FileInfo(string account, string fileName, Stream content, int size)
        {
            Account = account;
            FileName = fileName;
            Content = content;
            Size = size;
        }

        public string Account { get; private set; }

        public string FileName { get; private set; }

        public Stream Content { get; private set; }

        public int Size { get; private set; }
    }
}
