/*
 * Calls the property store operations of TSClient directly, without a host. xUnit builds a new
 * instance for each test, so each test gets its own random partition name and never sees values
 * written by another test.
 */
using System;
using System.IO;
using Xunit;

namespace MiniWebService.Tests
{
    public class PropertyStoreTests
    {
        private readonly TSClient client = new TSClient();
        private readonly string partition = "p" + Guid.NewGuid().ToString("N");

        [Fact]
        public void LastValueIsTheMostRecentOfTwoWrittenAtOnce()
        {
            client.AddPropStoreVar(partition, "v1", "first");
            // The two writes come back to back, yet the second must still count as the latest.
            client.AddPropStoreVar(partition, "v1", "second");

            Assert.StartsWith("{\"value\":\"second\",", client.GetPropStoreLastVar(partition, "v1"));
            string all = client.GetPropStoreAllVar(partition, "v1");
            Assert.Matches("^\\[\\{\"value\":\"first\",.*\\},\\{\"value\":\"second\",.*\"partition\":\"" + partition + "\",\"variable\":\"v1\"\\}\\]$", all);
        }

        [Fact]
        public void UnknownOrInvalidNamesGiveNull()
        {
            client.AddPropStoreVar(partition, "v1", "x");

            Assert.Null(client.GetPropStoreLastVar("unknown" + partition, "v1"));
            Assert.Null(client.GetPropStoreAllVar("unknown" + partition, "v1"));
            Assert.Null(client.GetPropStoreLastVar(partition, "v2"));
            Assert.Null(client.GetPropStoreAllVar(partition, "v2"));

            // A partition name that climbs to the parent directory reads back as null and leaves
            // no file named after the partition in the program directory.
            client.AddPropStoreVar("../" + partition, "v1", "x");
            Assert.Null(client.GetPropStoreLastVar("../" + partition, "v1"));
            Assert.False(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, partition + ".xml")));
        }
    }
}
