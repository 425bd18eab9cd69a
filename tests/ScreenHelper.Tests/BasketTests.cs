/*
 * Tests CaptureBasket, which saves its item list to a file in the folder it is given. Several
 * tests build a second CaptureBasket on the same folder to see what a later load would find. Each
 * test gets its own folder from Temp.Folder. The send tests call BeginSend with a request id and
 * then CompleteSend with that id. The last test runs one CodexTransport send against a shell
 * script placed first on PATH.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Jallalia.ScreenHelper.Tests
{
    public class BasketTests
    {
        [Fact]
        public void AddingTheSamePathTwiceKeepsOneItem()
        {
            string dir = Temp.Folder();
            var basket = new CaptureBasket(dir);
            // No image file is created here, because Add only records the path and the kind.
            var first = basket.Add(Path.Combine(dir, "a.png"), "주모니터");
            // This path differs from the first only in letter case, so Add returns the existing
            // item and does not add a second one.
            var second = basket.Add(Path.Combine(dir, "A.PNG"), "주모니터");
            Assert.Equal(first.Id, second.Id);
            // A fresh load from the folder shows that the save on disk holds one entry, not only
            // the object in memory.
            Assert.Single(new CaptureBasket(dir).Items);
        }

        [Fact]
        public void SelectAndRemoveChangeOnlyTheNamedItems()
        {
            string dir = Temp.Folder();
            var basket = new CaptureBasket(dir);
            var a = basket.Add(Path.Combine(dir, "a.png"), "k");
            var b = basket.Add(Path.Combine(dir, "b.png"), "k");
            var c = basket.Add(Path.Combine(dir, "c.png"), "k");
            // Each id in the first list is set to whether it also appears in the second list. So a
            // stays selected and b is cleared. c is not named, so it keeps the selection it was
            // given when added.
            basket.SelectFiles(new[] { a.Id, b.Id }, new[] { a.Id });
            Assert.Equal(new[] { true, false, true }, basket.Items.Select(x => x.Selected));
            // RemoveFiles ignores the id it does not know. Remove, below, throws ArgumentException
            // for an id that is already gone.
            basket.RemoveFiles(new[] { b.Id, "unknown" });
            Assert.Equal(new[] { a.Id, c.Id }, basket.Items.Select(x => x.Id));
            basket.Remove(a.Id);
            Assert.Throws<ArgumentException>(() => basket.Remove(a.Id));
        }

        [Fact]
        public void SendOutcomesSetStateAndSelection()
        {
            string dir = Temp.Folder();
            var basket = new CaptureBasket(dir);
            var a = basket.Add(Path.Combine(dir, "a.png"), "k");
            var b = basket.Add(Path.Combine(dir, "b.png"), "k");
            var c = basket.Add(Path.Combine(dir, "c.png"), "k");
            basket.BeginSend("r1", "d", "t", new[] { a.Id });
            // While a send is in flight, its items cannot be removed. RemoveFiles fails as a whole
            // even though b is not part of the send.
            Assert.Throws<InvalidOperationException>(() => basket.Remove(a.Id));
            Assert.Throws<InvalidOperationException>(() => basket.RemoveFiles(new[] { a.Id, b.Id }));
            basket.CompleteSend("r1", succeeded: true);
            basket.BeginSend("r2", "d", "t", new[] { b.Id });
            basket.CompleteSend("r2", succeeded: false);
            basket.BeginSend("r3", "d", "t", new[] { c.Id });
            basket.CompleteSend("r3", succeeded: false, uncertain: true);
            var items = basket.Items;
            // A success marks the item Sent and clears its selection. A plain failure puts it back
            // to Pending and keeps it selected. An uncertain failure marks it Unknown and keeps it
            // selected.
            Assert.Equal(new[] { "Sent", "Pending", "Unknown" }, items.Select(x => x.State));
            Assert.Equal(new[] { false, true, true }, items.Select(x => x.Selected));
            // A used request is never reused, and an Unknown item is not sent again.
            Assert.Throws<InvalidOperationException>(() => basket.BeginSend("r2", "d", "t", new[] { b.Id }));
            Assert.Throws<InvalidOperationException>(() => basket.BeginSend("r4", "d", "t", new[] { c.Id }));
            // CompleteSend refuses succeeded and uncertain together; here the request id was never
            // begun.
            Assert.Throws<ArgumentException>(() => basket.CompleteSend("r5", succeeded: true, uncertain: true));
        }

        [Fact]
        public void InterruptedSendBecomesUnknownOnReload()
        {
            string dir = Temp.Folder();
            var basket = new CaptureBasket(dir);
            var a = basket.Add(Path.Combine(dir, "a.png"), "k");
            basket.BeginSend("r1", "d", "t", new[] { a.Id });
            // BeginSend has already written the in-flight state. Reloading without a CompleteSend
            // therefore reports the item as Unknown, not as Pending.
            Assert.Equal("Unknown", new CaptureBasket(dir).Items.Single().State);
        }

        [Fact]
        public void FileChangedByAnotherWriterIsNotOverwritten()
        {
            string dir = Temp.Folder();
            var first = new CaptureBasket(dir);
            // Both instances read the same empty file. After first saves, second's view is out of
            // date, and its save throws IOException instead of overwriting.
            var second = new CaptureBasket(dir);
            first.Add(Path.Combine(dir, "a.png"), "k");
            Assert.Throws<IOException>(() => second.Add(Path.Combine(dir, "b.png"), "k"));
            Assert.Single(new CaptureBasket(dir).Items);
            // Unparseable JSON in the basket file makes the constructor throw rather than start
            // with an empty list.
            File.WriteAllText(Path.Combine(dir, "basket.json"), "{");
            Assert.Throws<InvalidDataException>(() => new CaptureBasket(dir));
        }

        [Fact]
        public void SendWaitsForATurnLongerThanTwoMinutes()
        {
            string dir = Temp.Folder();
            string image = Path.Combine(dir, "a.png");
            File.WriteAllText(image, "png");
            // The assistant's app-server, answering each request by its id and finishing the turn
            // after 125 s.
            string server = Path.Combine(dir, "codex.exe");
            // The script pulls the numeric id from each JSON line with sed. It answers turn/start
            // with turn-1, then sleeps 125 s before it prints the turn/completed notification. A
            // turns list gets an empty data array, and any other request gets an empty result.
            UpdaterTests.Script(server, "codex", @"while read -r line; do
  id=$(printf '%s\n' ""$line"" | sed -n 's/^{""id"":\([0-9]*\),.*/\1/p')
  case ""$line"" in
    *'""turn/start""'*) printf '{""id"":%s,""result"":{""turn"":{""id"":""turn-1""}}}\n' $id; sleep 125
      echo '{""method"":""turn/completed"",""params"":{""turn"":{""id"":""turn-1""}}}' ;;
    *'""thread/turns/list""'*) printf '{""id"":%s,""result"":{""data"":[]}}\n' $id ;;
    '{""id""'*) printf '{""id"":%s,""result"":{}}\n' $id ;;
  esac
done");
            string path = Environment.GetEnvironmentVariable("PATH");
            // Putting dir first on PATH means the transport finds this script. The finally block
            // restores the old PATH.
            Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + path);
            try
            {
                var destination = new CodexDestination { Id = "t1", Title = "t" };
                // Result blocks until the send finishes. It returns turn-1 only if the transport
                // waits through the 125 s pause for turn/completed.
                Assert.Equal("turn-1", new CodexTransport(false).SendAsync(destination, "r1", "", new[] { image }).Result);
            }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }
    }
}
