/*
 * Round-trips a nested Node through JSONSerializer and JSONDeserializer, and checks that parse
 * errors report where they happened. Name holds quotes and a newline so escaping is covered, Count
 * is a property while the rest are fields, and an unset Child comes back as null.
 */
using System.Collections.Generic;
using JSON;
using Xunit;

namespace Tests.JSON
{
    public class Node
    {
        public string Name;
        public int Count { get; set; }
        public double Ratio;
        public bool On;
        public Node Child;
        public List<string> Tags;
        public int[] Numbers;
    }

    public class RoundTripTests
    {
        [Fact]
        public void WritesAGraphAndReadsItBack()
        {
            var node = new Node { Name = "a \"b\"\n", Count = 3, Ratio = 1.5, On = true,
                Child = new Node { Name = "c", Tags = new List<string> { "x", "y" } }, Numbers = new[] { 1, -2 } };
            string text = JSONSerializer.ToJSONString(node);

            Node back = JSONDeserializer.FromJSONString<Node>(text);

            Assert.Equal(node.Name, back.Name);
            Assert.Equal(3, back.Count);
            Assert.Equal(1.5, back.Ratio);
            Assert.True(back.On);
            Assert.Equal("c", back.Child.Name);
            Assert.Equal(new List<string> { "x", "y" }, back.Child.Tags);
            Assert.Null(back.Child.Child);
            Assert.Equal(new[] { 1, -2 }, back.Numbers);
        }

        [Fact]
        public void MalformedDocumentGivesLineAndColumn()
        {
            var e = Assert.ThrowsAny<ParseError>(() => JSONDeserializer.FromJSONString<Node>("{\"Name\":\"a\",\n \"Count\": @}"));
            Assert.Equal(2, e.Line);
            Assert.Equal(11, e.Column);

            e = Assert.ThrowsAny<ParseError>(() => JSONDeserializer.FromJSONString<Node>("{\n  \"Name\": \"Oslo\",\n  \"Count\" 150,\n  \"x\": 1\n}"));
            Assert.Equal((3, 11), (e.Line, e.Column));
            Assert.StartsWith("Expected: : while parsing Node", e.Message);

            // Text that lacks the colon fails at column 10, the 1 after the space.
            e = Assert.ThrowsAny<ParseError>(() => JSONDeserializer.FromJSONString<Node>("{\"Count\" 1"));
            Assert.Equal((1, 10), (e.Line, e.Column));
        }
    }
}
