/*
 * Wraps a string as a character cursor with an offset and a line counter, for scanning forward and
 * backward. Read and ReadReverse move the cursor and adjust Line, and return '\0' once they run
 * past either end. Push saves the offset and line on a private stack, and Pop restores the latest
 * save, so a caller can try a read and then back out. The Peek methods do exactly this around a
 * read, which leaves the position unchanged. Each Push needs a matching Pop or a PopAll, because a
 * Pop always restores the most recent entry.
 */
using System;
using System.Collections.Generic;

namespace RentaRel.ParserFramework
{
    public class Reader : ITextReader
    {
        private String theString;
        private Stack<StackItem> _stack;
        public Reader(String value)
        {

            theString = value;
            Length = theString.Length;
            _stack = new Stack<StackItem>();
            // An empty string starts at offset -1, and Current returns '\0' there.
            if (Length > 0)
                Offset = 0;
            else
                Offset = -1;
            Line = 0;
        }


        /// <summary>
        /// The base constructor runs first, so the offset and line given here replace its starting
        /// values and scanning can resume from a saved position.
        /// </summary>
        public Reader(String value, int line, int offset) : this(value)
        {
            Offset = offset;
            Line = line;
        }

        public String SubString(int offset, int length)
        {
            if (offset >= 0 && offset <= Length)
                return theString.Substring(offset, length);
            return "";
        }

        public int Length { get; private set; }
        public int Offset { get; set; }
        public int Line { get; set; }

        public char Peek()
        {
            Push();
            try
            {
                return Read();
            }
            finally
            {
                Pop();
            }
        }

        public char Peek(int count)
        {
            char result = '\0';
            Push();
            try
            {
                // Reads count characters, so a count of 1 gives what Peek() gives and a count
                // below 1 returns '\0' without reading.
                for (int i = 0; i < count; i++)
                    result = Read();
            }
            finally
            {
                Pop();
            }
            return result;
        }

        /// <summary>
        /// Returns the character at the current offset, not the one before it, because ReadReverse
        /// reads before it steps back.
        /// </summary>
        public char PeekReverse()
        {
            char result = '\0';
            Push();
            try
            {
                result = ReadReverse();

            }
            finally
            {
                Pop();
            }
            return result;
        }

        private class StackItem
        {
            public int Offset;
            public int Line;

        }

        /// <summary>
        /// With an empty stack the position is left as it is and false is returned.
        /// </summary>
        public bool Pop()
        {
            if (_stack.Count > 0)
            {
                StackItem item = _stack.Pop();

                Offset = item.Offset;
                Line = item.Line;
                return true;
            }
            return false;

        }

        // mostly for us when we don't care about the value on the stack
        public bool PopAll()
        {
            bool result = false;
            while (_stack.Count > 0)
                result = Pop();
            return result;
        }

        public void Push()
        {
            StackItem item = new StackItem();
            item.Line = Line;
            item.Offset = Offset;
            _stack.Push(item);

        }

        public char Current()
        {
            if (Offset < Length && Offset != -1)
                return theString[Offset];
            return '\0';
        }

        public char Read()
        {
            // Only '\r' advances Line, so a "\r\n" pair counts once and text that uses bare '\n'
            // breaks never changes Line.
            if (Offset < Length)
            {
                char result = theString[Offset];
                Offset = Offset + 1;
                if (result == '\r')
                    Line++;
                return result;
            }
            return '\0';

        }

        /// <summary>
        /// Stepping back lowers Line on '\n', the mirror of Read's '\r' rule, so going forward over
        /// "\r\n" and then back over it leaves Line where it started. At offset 0 it returns the
        /// first character and leaves Offset at -1, and after that it returns '\0'.
        /// </summary>
        public char ReadReverse()
        {
            if (Length > 0)
            {
                if (Offset >= 0 && Offset < Length)
                {
                    char result = theString[Offset];
                    Offset = Offset - 1;
                    if (result == '\n')
                        Line--;
                    return result;
                }
                return '\0';
            }
            return '\0';
        }

        /// <summary>
        /// Consumes up to and including the first match and leaves Offset just past it. With no
        /// match it stops at the end and returns false. A '\0' character inside the text also ends
        /// the search.
        /// </summary>
        public bool ReadTo(char value)
        {
            char result = Read();
            while (result != value && result != '\0')
                result = Read();
            return result == value;
        }

        public bool HasStackEntries()
        {
            return _stack.Count > 0;
        }

        public bool IsAtEnd()
        {
            return Offset >= Length;

        }

        public bool IsAtStart()
        {
            return Offset == 0;
        }

        public bool IsWhiteSpaceOnlyAfterOnLine()
        {
            // The scan runs to the end of the whole text, not to the next line break. After it, a
            // current character of '\r' or '\n' makes the result false even though it is
            // whitespace.
            for (int i = Math.Max(Offset, 0); i < Length; i++)
            {
                if (!Char.IsWhiteSpace(theString[i]))
                    return false;
            }

            if (Current() == '\r' || Current() == '\n')
                return false;

            return true;

        }

        public bool IsWhiteSpaceOnlyBeforeOnLine()
        {

            // Starts at the current character itself, clamped to the last index, and scans back to
            // the start of the text.
            for (int i = Math.Min(Offset, Length - 1); i >= 0; i--)
            {
                if (!Char.IsWhiteSpace(theString[i]))
                    return false;
            }

            if (Current() == '\r' || Current() == '\n')
                return false;

            return true;

        }

        public bool IsAtStartOfLine()
        {
            if (Offset == 0)
                return true;

            // The character just before Offset decides whether the position starts a line.
            char ch = (Offset > 0 && Offset <= Length) ? theString[Offset - 1] : '\0';
            if (ch == '\n' || ch == '\r')
                return true;

            return false;
        }






    }
}
