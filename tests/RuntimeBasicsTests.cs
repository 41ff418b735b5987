using System.Collections.Generic;
using LORVIBEX;
using LORVIBEX.Networking;
using LORVIBEX.ServerObjects;
using Xunit;

namespace LORVIBEX.Tests
{
    public class DataStoreBasicsTests
    {
        [Fact]
        public void SetGetListenerAndLink()
        {
            var ds = new DataStore("basics");
            var seen = new List<int>();
            ds.Set("game.score", 1);
            ds.AddListener<int>("game.score", v => seen.Add(v));
            ds.Set("game.score", 5);
            Assert.Equal(5, ds.Get<int>("game.score"));
            Assert.Equal(new[] { 1, 5 }, seen);

            ds.Link("game", "alias");
            Assert.Equal(5, ds.Get<int>("alias.score"));
            ds.Set("game.score", 7);
            Assert.Equal(7, ds.Get<int>("alias.score"));
        }
    }

    public class NetworkCommandTests
    {
        [Fact]
        public void UpCommandRoundTripsThroughBytes()
        {
            var id = SOID.Parse("player");
            var cmd = new UpCommand { Type = UpCommandType.Bind, Msg = new BindUpMsg { Id = id, updateOrder = 42 } };
            var back = UpCommand.CreateFromBytes(cmd.ToBytes());
            Assert.Equal(UpCommandType.Bind, back.Type);
            var msg = Assert.IsType<BindUpMsg>(back.Msg);
            Assert.Equal(42UL, msg.updateOrder);
            Assert.Equal(id, msg.Id);
        }
    }
}
