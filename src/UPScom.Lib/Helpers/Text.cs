using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UPScom.Lib.Helpers;

    public static class Text
    {
        static readonly char[] _WordBreakChars = new[] { ' ', '_', '\t', '.', '+', '-', '(', ')', '[', ']', '"', '{', '}', '!', '<', '>', '~', '`', '*', '$', '#', '@', '!', '\\', '/', ':', ';', ',', '?', '^', '%', '&', '|', '\n', '\r', '\v', '\f', '\0' };

        /// <summary>
        /// Performs word wrapping on a string
        /// </summary>
        /// <param name="text">The string to perform word wrapping on</param>
        /// <param name="width">The inclusive column width at which to perform text wrapping</param>
        /// <param name="wordBreakChars">An array of characters to break words on</param>
        /// <returns>The same text that was passed in, but with newline characters inserted such that no column is greater than the specified width</returns>
        public static string WordWrap(this string text, int width, params char [] wordBreakChars)
        {
            // arg checks
            if (string.IsNullOrEmpty(text)) return text;
            // A width of zero turns wrapping off. Text no longer than width comes back unchanged,
            // even if it holds newlines.
            if (width == 0) return text;
            if (width >= text.Length) return text;
            if (wordBreakChars == null || wordBreakChars.Length == 0) wordBreakChars = _WordBreakChars;
            
            // builds the wrapped text line by line
            StringBuilder pageWriter = new StringBuilder();
            // ReadLine splits on \r\n, \n and \r, so existing line breaks stay line boundaries and
            // are written back as Environment.NewLine.
            StringReader reader = new StringReader(text);
            string line;
            bool firstLine = true;

            while ((line = reader.ReadLine()) != null) {
                int currentLineLength = 0;

                if (!firstLine) {
                    pageWriter.AppendLine();
                    currentLineLength = 0;
                } else {
                    firstLine = false;
                }

                // Split keeps empty entries, so adjacent break characters give empty words, which
                // keeps breakCharIndex in step with the line.
                string[] words = line.Split(wordBreakChars);
                int breakCharIndex = -1; // index in line of the break char that ended the word before

                for (int wordIndex = 0; wordIndex < words.Length; wordIndex++) {
                    string currentWord = words[wordIndex];

                    if (wordIndex != 0) {
                        // The break character stays at the end of the current line; any wrap
                        // happens after it and before the word.
                        pageWriter.Append(line[breakCharIndex]);
                        currentLineLength++;
                    }

                    // A word longer than width is never split, so such a line can run past width.
                    if (currentLineLength + currentWord.Length > width) {
                        pageWriter.AppendLine();
                        currentLineLength = 0;
                    }

                    pageWriter.Append(currentWord);
                    currentLineLength += currentWord.Length;
                    // Moves to the break character after this word. For "ab cd": -1 + 2 + 1 = 2,
                    // and line[2] is the space.
                    breakCharIndex += currentWord.Length + 1;
                }
            }
            
            return pageWriter.ToString();
        }

        /// <summary>
        /// Every whitespace character becomes one space and the ends are trimmed; runs of spaces
        /// inside are kept. Null text throws ArgumentNullException from Regex.Replace.
        /// </summary>
        public static List<string> Wrap(string text, int width) {
            
            var start = 0;
            var end = 0;
 
            // Remove extra whitespace   
            text = Regex.Replace(text, @"\s", " ").Trim();
 
            var lines = new List<string>();

            // Each pass takes up to width characters, backing off to the last space at or before
            // start + width. For "hello world" with width 7 the lines are "hello" and "world".
            while ((end = start + width) < text.Length) {

                while (text[end] != ' ' && end > start) {
                    end -= 1;
                }
 
                // No space in range, so the word is cut at exactly width characters.
                if (end == start) {
                    end = start + width;
                }
 
                lines.Add(text.Substring(start, end - start));
                start = end > start && text[end] != ' ' ? end : end + 1; // a word cut at the width goes on in the next line
            }
 
            if (start < text.Length) {
                lines.Add(text.Substring(start));
            }
 
            return lines;
        }
    }
