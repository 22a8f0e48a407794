/*
 * Checks the JSON contracts by round trips through Newtonsoft.Json: IoT requests and replies
 * resolving to concrete classes from their Name, and the required fields, defaults and key names
 * of the Gotify models. It also checks the ordering and snapshot behaviour of the two synchronized
 * lists.
 */
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Toasts;
using Winify.Gotify;
using Winify.IoT.Actions;
using Xunit;

namespace Winify.Tests
{
    /// <summary>
    /// The JSON of the health-check actions and of Gotify's wire models, and Toasts' two lists.
    /// </summary>
    public class ModelTests
    {
        [Fact]
        public void CheckHealthRequestAndReplyKeepTheirName()
        {
            // Deserializing into the abstract Request with only a Name yields
            // Requests.CheckHealth, so the Name alone selects the class.
            Assert.IsType<IoT.Actions.Requests.CheckHealth>(JsonConvert.DeserializeObject<Request>("{\"Name\":\"CheckHealth\"}"));

            Reply reply = new IoT.Actions.Replies.CheckHealth(new GotifyHealth { Database = "green", Health = "orange" });
            // Serialized through the Reply base type: the Name written must still be CheckHealth,
            // and reading back as Reply must restore the concrete class with both health values.
            var json = JObject.Parse(JsonConvert.SerializeObject(reply));

            Assert.Equal("CheckHealth", (string)json["Name"]);
            Assert.Equal(("green", "orange"), ((string)json["Health"]["Database"], (string)json["Health"]["Health"]));
            var health = ((IoT.Actions.Replies.CheckHealth)JsonConvert.DeserializeObject<Reply>(json.ToString())).Health;
            Assert.Equal(("green", "orange"), (health.Database, health.Health));
        }

        [Fact]
        public void HealthNeedsDatabaseAndHealth()
        {
            Assert.Equal("green", JsonConvert.DeserializeObject<GotifyHealth>("{\"Database\":\"green\",\"Health\":\"green\"}").Health);
            // Database and Health are both required; dropping either throws
            // JsonSerializationException.
            Assert.Throws<JsonSerializationException>(() => JsonConvert.DeserializeObject<GotifyHealth>("{\"Health\":\"green\"}"));
            Assert.Throws<JsonSerializationException>(() => JsonConvert.DeserializeObject<GotifyHealth>("{\"Database\":\"green\"}"));
        }

        [Fact]
        public void OutgoingMessageWritesDefaultExtras()
        {
            // Default extras write contentType text/plain and empty strings for the click URL and
            // the big image URL, under the client::display and client::notification keys.
            var json = JObject.Parse(JsonConvert.SerializeObject(new GotifyMessageOutgoing { Title = "t", Message = "m", Extras = new GotifyMessageExtras() }));

            Assert.Equal("text/plain", (string)json["extras"]["client::display"]["contentType"]);
            Assert.Equal("", (string)json["extras"]["client::notification"]["click"]["url"]);
            Assert.Equal("", (string)json["extras"]["client::notification"]["bigImageUrl"]);
        }

        [Fact]
        public void UpdateApplicationRequestSuccessAndFailure()
        {
            var request = JObject.Parse(JsonConvert.SerializeObject(new GotifyUpdateApplicationRequest { Name = "n", Description = "d", DefaultPriority = 4 }));
            // Sorted so the check holds whatever order the properties are written in; exactly
            // these three keys and nothing else.
            Assert.Equal(new[] { "defaultPriority", "description", "name" }, request.Properties().Select(p => p.Name).OrderBy(n => n));
            Assert.Equal(("n", "d", 4), ((string)request["name"], (string)request["description"], (int)request["defaultPriority"]));

            // Each field reads from its lower-case key, including internal and token, and lastUsed
            // comes back as the same text.
            var success = JsonConvert.DeserializeObject<GotifyUpdateApplicationSuccess>(
                "{\"id\":5,\"name\":\"n\",\"description\":\"d\",\"defaultPriority\":4,\"image\":\"i.png\",\"internal\":true,\"lastUsed\":\"2026-12-01\",\"token\":\"A1\"}");
            Assert.Equal((5, "n", "d", 4, "i.png", true, "2026-12-01", "A1"),
                (success.Id, success.Name, success.Description, success.DefaultPriority, success.Image, success.Internal, success.LastUsed, success.Token));

            var failure = JsonConvert.DeserializeObject<GotifyUpdateApplicationFailure>("{\"error\":\"Bad Request\",\"errorCode\":400,\"errorDescription\":\"x\"}");
            Assert.Equal(("Bad Request", 400, "x"), (failure.Error, failure.ErrorCode, failure.ErrorDescription));
            // A missing errorCode reads back as -1, not 0.
            Assert.Equal(-1, JsonConvert.DeserializeObject<GotifyUpdateApplicationFailure>("{\"error\":\"Bad Request\"}").ErrorCode);
        }

        [Fact]
        public void SynchronizedListAddsPrependsAndRemovesTheFirstEqualItem()
        {
            var list = new SynchronizedList<int>();
            list.Add(2);
            list.Add(3);
            list.Prepend(1);
            // Trace: [2], then [2, 3], the prepend gives [1, 2, 3], then [1, 2, 3, 2]. Remove(2)
            // drops the first 2, leaving [1, 3, 2].
            list.Add(2);

            Assert.True(list.Remove(2));
            Assert.False(list.Remove(9));
            Assert.Equal(new[] { 1, 3, 2 }, list);
            // Adding while enumerating neither throws nor loops forever, so enumeration walks a
            // copy of the three items and the list doubles.
            foreach (var item in list)
            {
                list.Add(item);
            }
            Assert.Equal(new[] { 1, 3, 2, 1, 3, 2 }, list);
        }

        [Fact]
        public void UtilitiesSynchronizedListPopsFromTheFrontAndCopies()
        {
            var list = new Toasts.Utilities.SynchronizedList<string>();
            list.PushBack("b");
            list.PushFront("a");
            list.PushBack("c");
            // Taken before the pops and unchanged after them, so ToList copies; PushFront put "a"
            // ahead of "b".
            var copy = list.ToList();

            Assert.True(list.TryPopFront(out var first));
            Assert.Equal("a", first);
            Assert.Equal(new[] { "a", "b", "c" }, copy);
            Assert.True(list.TryPopFront(out _));
            Assert.True(list.TryPopFront(out _));
            // The fourth pop finds the list empty: it returns false and the out value is null.
            Assert.False(list.TryPopFront(out var none));
            Assert.Null(none);
        }
    }
}
