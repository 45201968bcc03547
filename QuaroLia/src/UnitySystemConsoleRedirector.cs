/*
 * Routes Console output into Unity's log. Redirect installs a writer that buffers text and emits
 * one prefixed Debug.Log entry whenever a write ends with a newline.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;
 
public static class UnitySystemConsoleRedirector
{
    public static void Redirect(string prefix)
    {
        Console.SetOut(new UnityTextWriter(prefix));
    }
 
    private class UnityTextWriter : TextWriter
    {
        private string prefix;
        private StringBuilder buffer = new StringBuilder();
        public UnityTextWriter(string prefix)
        {
            this.prefix = prefix;
        }
 
        public override void Flush()
        {
            Debug.Log(prefix + buffer.ToString());
            // Empties the buffer so that the next entry holds only newer text.
            buffer.Length = 0;
        }
 
        /// <summary>
        /// Only a trailing newline flushes, so with 'a\nb' the text stays buffered until a later
        /// write ends a line.
        /// </summary>
        public override void Write(string value)
        {
            buffer.Append(value);
            if (value != null)
            {
                var len = value.Length;
                if (len > 0)
                {
                    var lastChar = value[len - 1];
                    if (lastChar == '\n')
                    {
                        Flush();
                    }
                }
            }
        }
 
        public override void Write(char value)
        {
            buffer.Append(value);
            if (value == '\n')
            {
                Flush();
            }
        }

        /// <summary>
        /// Builds a string so that char-array writes get the same newline flushing as
        /// Write(string).
        /// </summary>
        public override void Write(char[] buffer, int index, int count)
        {
            Write(new string(buffer, index, count));
        }
 
        public override Encoding Encoding
        {
            get { return Encoding.Default; }
        }
    }
}
