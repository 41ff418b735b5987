/*
 * Small checks of runtime building blocks, one concern per class. They cover data store paths with
 * listeners and links, the text form of SOIDs, server-object state serialization with migration
 * from an older type, header conversion of message bytes, and the byte round trip of an up
 * command. The tests that use type information call Registry.Initialize before serializing.
 */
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
            // The value 1 is already set when the listener is added, yet seen ends as [1, 5]. The
            // listener therefore receives the current value at once, then each change.
            ds.AddListener<int>("game.score", v => seen.Add(v));
            ds.Set("game.score", 5);
            Assert.Equal(5, ds.Get<int>("game.score"));
            Assert.Equal(new[] { 1, 5 }, seen);

            // After the link, a Set on game.score is visible through alias.score. The link
            // therefore resolves to the same data rather than copying the values.
            ds.Link("game", "alias");
            Assert.Equal(5, ds.Get<int>("alias.score"));
            ds.Set("game.score", 7);
            Assert.Equal(7, ds.Get<int>("alias.score"));
        }
    }

    public class SoidTests
    {
        [Fact]
        public void FormatAndParseWithAndWithoutSuffix()
        {
            var id = new SOID("PLAYER", "p1");
            var back = SOID.Parse(id.ToString());
            Assert.Equal(id, back);
            Assert.Equal("PLAYER", back.Prefix.affix);
            Assert.Equal("p1", back.Suffix.affix);

            // With no suffix part, the parsed id equals one built with a null suffix, and its text
            // form parses back to the same id.
            var bare = SOID.Parse("PLAYER");
            Assert.Equal("PLAYER", bare.Prefix.affix);
            Assert.Equal(new SOID("PLAYER", null), bare);
            Assert.Equal(bare, SOID.Parse(bare.ToString()));
        }

        [Fact]
        public void GenericSoidTakesThePrefixOfItsType()
        {
            var typed = new SOID<Player>("p1");
            // The typed id takes "PLAYER" from the Player type as its prefix, so it equals the
            // untyped id built by hand.
            Assert.Equal(new SOID("PLAYER", "p1"), (SOID)typed);
            Assert.Equal("p1", SOID<Player>.Parse(typed.ToString()).Suffix.affix);
        }
    }

    public class ServerObjectStateTests
    {
        [Fact]
        public void StateRoundTripsAndAnOlderVersionIsMigrated()
        {
            Registry.Initialize();
            var info = Registry.GetInfo(typeof(Player));
            var logger = new LORVIBEX.Unity.UnityLogger();

            var back = (Player)ServerObject.Deserialize(ServerObject.Serialize(new Player { name = "ann", points = 3 }, info), info, logger);
            Assert.Equal("ann", back.name);
            Assert.Equal(3, back.points);

            // PlayerV1 state is serialized under Player's info, yet Deserialize returns a Player
            // that keeps the old name.
            var migrated = ServerObject.Deserialize(ServerObject.Serialize(new PlayerV1 { name = "old" }, info), info, logger);
            Assert.Equal("old", Assert.IsType<Player>(migrated).name);
        }
    }

    public class MessageBytesTests
    {
        // Bytes written under a registry of more than 127 message types carry a two-byte header; converting them to a
        // type of the current registry gives the one-byte header and the same body.
        [Fact]
        public void ConvertToTypeReplacesAHeaderOfAnotherSize()
        {
            Registry.Initialize();
            var bytes = ServerObjectMessage.SerializeToBytes(new AddPoints { amount = 7 });
            // One extra byte goes in front of the original bytes, so the array is one longer.
            // ConvertToType must drop that header and return exactly the original serialization.
            var twoByteHeader = new byte[bytes.Length + 1];
            twoByteHeader[0] = 0x80;
            System.Array.Copy(bytes, 0, twoByteHeader, 1, bytes.Length);
            Assert.Equal(bytes, ServerObjectMessage.ConvertToType(twoByteHeader, typeof(AddPoints)));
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
            // The literal is 42UL so both arguments of Assert.Equal have the same unsigned 64-bit
            // type as updateOrder.
            Assert.Equal(42UL, msg.updateOrder);
            Assert.Equal(id, msg.Id);
        }
    }
}
