// Stand-in for BepInEx (the plug-in loader): log sources, printed to the console in BepInEx's form
// `[Info   :ZZZ Weldaria] message`.
// Stand-in only: Logger.Lines, every line written to the console (BepInEx's sources and Unity's Debug alike)
// since the Logger was first used; Engine.Reset clears it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) => Logger.Write($"[{level,-7}:{SourceName,10}] {data}");
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }

    public static class Logger
    {
        public static readonly List<string> Lines = new List<string>();

        static Logger()
        {
            Console.SetOut(new Capture(Console.Out));
            Engine.Resetting += () => { lock (Lines) Lines.Clear(); };
        }

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(string line) => Console.WriteLine(line);

        // Passes everything on to the console and keeps each finished line.
        sealed class Capture : TextWriter
        {
            readonly TextWriter inner;
            readonly StringBuilder line = new StringBuilder();
            public Capture(TextWriter inner) { this.inner = inner; }
            public override Encoding Encoding => inner.Encoding;
            public override void Flush() => inner.Flush();
            public override void Write(char value) { inner.Write(value); Take(value); }
            public override void Write(string value) { inner.Write(value); foreach (var c in value ?? "") Take(c); }
            public override void Write(char[] buffer, int index, int count) { inner.Write(buffer, index, count); for (int i = 0; i < count; i++) Take(buffer[index + i]); }

            void Take(char c)
            {
                if (c == '\r') return;
                if (c != '\n') { line.Append(c); return; }
                lock (Lines) Lines.Add(line.ToString());
                line.Clear();
            }
        }
    }
}
