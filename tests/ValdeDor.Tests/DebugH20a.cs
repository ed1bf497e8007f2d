using System;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Host;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Assets.Writers;
using Xunit;
namespace ValdeDor.Tests
{
    public class DebugH20a
    {
        [Fact]
        public async Task Dump()
        {
            var log = new System.Text.StringBuilder();
            Application.logMessageReceived += (m, st, t) => { if (t != LogType.Log) log.Append(t).Append(": ").Append(m).Append('\n').Append(st.Length > 600 ? st.Substring(0, 600) : st).Append('\n'); };
            var m = typeof(BuilderSceneTests).GetMethod("LoadBuilder", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            string screen = (string)m.Invoke(null, null);
            var book = new Book { Name = "Default" };
            Directory.CreateDirectory("/tmp/h20a_book");
            var t = AssetWriter.SaveBookWithResultAsync(book, "/tmp/h20a_book/Default.pixob");
            for (int i = 0; i < 200 && !t.IsCompleted; i++) Player.Frames(1);
            log.Append("SAVE: " + t.Status + " " + (t.IsCompleted ? t.Result.ToString() : "") + "\n");
            File.WriteAllText("/tmp/h20a_screen.txt", screen + "\n----LOG----\n" + log);
        }
    }
}
