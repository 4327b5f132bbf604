using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace CDFControl
{
    public static class Extensions
    {
        /// <summary>
        /// The sum of the sizes of the folder's files, and of its subfolders' when recursive.
        /// </summary>
        public static long GetDirectorySize(this DirectoryInfo directory, bool recursive)
        {
            long size = 0;
            foreach (FileInfo file in directory.GetFiles("*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
            {
                size += file.Length;
            }
            return size;
        }

        /// <summary>
        /// Lets a collection initializer fill a ConcurrentDictionary; a key already present throws.
        /// </summary>
        public static void Add<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            ((IDictionary<TKey, TValue>)dictionary).Add(key, value);
        }
    }
}
