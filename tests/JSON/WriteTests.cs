/*
 * Checks what JSONSerializer writes: dictionaries as objects, public members with getters, JSAN
 * classes as arrays of member values, and flattened members inlined into their parent array. Cycle
 * handling, custom writers, chars, nullables and date formats are covered too. Most tests read the
 * text back with JSONDeserializer to show that the written form is the one the reader expects. The
 * end of the flatten test drives JSONWriter directly to show that inline mode ends with the object
 * that began it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using JSON;
using JSON.Internal;
using Xunit;

namespace Tests.JSON
{
    /// <summary>
    /// Names has int keys. They must be written as quoted strings such as "7" and turned back into
    /// ints when read.
    /// </summary>
    public class Maps
    {
        public Dictionary<string, int> Counts;
        public IDictionary<int, string> Names;
    }

    public class SetterOnly
    {
        public int A;
        /// <summary>
        /// B has only a setter, so there is nothing to write for it.
        /// </summary>
        public int B { set { } }
    }

    /// <summary>
    /// JSAN classes write their members in declaration order as a bare array, so X 1 and Y 2 give
    /// [1,2].
    /// </summary>
    [JSAN]
    public class JPair
    {
        public int X;
        public int Y;
    }

    [JSAN]
    public class JTrio
    {
        public int A;
        /// <summary>
        /// Fixed has no setter, so it is left out and the array holds only A and B.
        /// </summary>
        public int Fixed { get { return 2; } }
        public int B { get; set; }
    }

    [JSAN]
    public class FlatTail
    {
        public int A;
        /// <summary>
        /// The items of a flattened list go straight into the owner's array instead of a nested
        /// one.
        /// </summary>
        [JSANFlatten]
        public List<int> Rest;
    }

    [JSAN]
    public class FlatHead
    {
        [JSANFlatten]
        public List<int> Head;
        public int B;
    }

    [JSAN]
    public class FlatPair
    {
        /// <summary>
        /// The flattened JPair adds its two values inline, and then Animal is written as a normal
        /// object.
        /// </summary>
        [JSANFlatten]
        public JPair Pair;
        public Animal Animal;
    }

    public class Tree
    {
        public string Name;
        public List<Tree> Kids = new List<Tree>();
    }

    public struct Pt
    {
        public int X, Y;
    }

    /// <summary>
    /// Custom writer that writes a Pt as the single string "X:Y".
    /// </summary>
    public class PtWriter : IJSONSerializer<Pt>
    {
        public void Write(JSONSerializer serializer, Pt obj)
        {
            serializer.Writer.WriteString(obj.X + ":" + obj.Y);
        }

        public void WriteAny(JSONSerializer serializer, object obj)
        {
            Write(serializer, (Pt)obj);
        }
    }

    public class Letter
    {
        public char C;
        public char? Maybe;
    }

    public class Dated
    {
        public DateTime When;
    }

    public class Same
    {
        public int V;
        public Same Child;
        /// <summary>
        /// Equals makes a parent and a child with the same V equal, so cycle tracking must compare
        /// references.
        /// </summary>
        public override bool Equals(object o) { return o is Same && ((Same)o).V == V; }
        public override int GetHashCode() { return V; }
    }

    public class WriteTests
    {
        [Fact]
        public void DictionariesWriteAsObjectsAndReadBack()
        {
            var maps = new Maps { Counts = new Dictionary<string, int> { { "a", 1 }, { "b", 2 } },
                Names = new Dictionary<int, string> { { 7, "seven" } } };
            string text = JSONSerializer.ToJSONString(maps);

            Assert.Equal("{\"Counts\":{\"a\":1,\"b\":2},\"Names\":{\"7\":\"seven\"}}", text);
            Maps back = JSONDeserializer.FromJSONString<Maps>(text);
            Assert.Equal(maps.Counts, back.Counts);
            Assert.Equal("seven", back.Names[7]);
        }

        [Fact]
        public void PropertyWithoutGetterIsSkipped()
        {
            Assert.Equal("{\"A\":1}", JSONSerializer.ToJSONString(new SetterOnly { A = 1 }));
        }

        [Fact]
        public void JsanWritesOnlyWhatItsReaderReads()
        {
            Assert.Equal("[1,2]", JSONSerializer.ToJSONString(new JPair { X = 1, Y = 2 }, RecursionHandling.None, true));
            string text = JSONSerializer.ToJSONString(new JTrio { A = 1, B = 3 });
            Assert.Equal("[1,3]", text);
            Assert.Equal(3, JSONDeserializer.FromJSONString<JTrio>(text).B);
        }

        [Fact]
        public void FlattenedMembersKeepTheirCommasAndEndTheirInlining()
        {
            string text = JSONSerializer.ToJSONString(new FlatTail { A = 1, Rest = new List<int> { 2, 3, 4 } });
            Assert.Equal("[1,2,3,4]", text);
            Assert.Equal(new List<int> { 2, 3, 4 }, JSONDeserializer.FromJSONString<FlatTail>(text).Rest);
            Assert.Equal("[1]", JSONSerializer.ToJSONString(new FlatTail { A = 1, Rest = new List<int>() }));
            // An empty flattened list adds no values and no comma on either side, giving [1] and
            // [2].
            Assert.Equal("[2]", JSONSerializer.ToJSONString(new FlatHead { Head = new List<int>(), B = 2 }));

            text = JSONSerializer.ToJSONString(new FlatPair { Pair = new JPair { X = 1, Y = 2 }, Animal = new Animal { Name = "a" } });
            Assert.Equal("[1,2,{\"Name\":\"a\"}]", text);
            FlatPair back = JSONDeserializer.FromJSONString<FlatPair>(text);
            Assert.Equal(2, back.Pair.Y);
            Assert.Equal("a", back.Animal.Name);

            var sb = new System.Text.StringBuilder();
            var w = new JSONWriter(sb);
            w.StartObject();
            // SetInline before the inner StartObject suppresses that object's braces. Its
            // EndObject ends the inlining, so the outer EndObject still writes its brace, giving
            // {"a":true}.
            w.SetInline(true);
            w.StartObject();
            w.BeginFieldQuoted("a");
            w.WriteBool(true);
            w.EndObject();
            w.EndObject();
            Assert.Equal("{\"a\":true}", sb.ToString());
        }

        [Fact]
        public void CollectionItemsKeepCycleTrackingAndCustomWriters()
        {
            var tree = new Tree { Name = "t" };
            tree.Kids.Add(tree);
            // Break writes the repeated tree as null; Exception throws instead.
            Assert.Equal("{\"Name\":\"t\",\"Kids\":[null]}", JSONSerializer.ToJSONString(tree, RecursionHandling.Break));
            Assert.Throws<JSONException>(() => JSONSerializer.ToJSONString(tree, RecursionHandling.Exception));

            var s = new JSONSerializer();
            s.AddCustomWriter<Pt>(new PtWriter());
            // The custom writer is also used for the items of a list of Pt.
            s.Write(new List<Pt> { new Pt { X = 1, Y = 2 } });
            Assert.Equal("[\"1:2\"]", s.ToString());
        }

        [Fact]
        public void CharIsWrittenAsStringAndReadBack()
        {
            // char and char? are both written as one-character strings and read back.
            string text = JSONSerializer.ToJSONString(new Letter { C = 'a', Maybe = 'b' });
            Assert.Equal("{\"C\":\"a\",\"Maybe\":\"b\"}", text);
            Letter back = JSONDeserializer.FromJSONString<Letter>(text);
            Assert.Equal(('a', 'b'), (back.C, back.Maybe));
        }

        [Fact]
        public void UntypedWriteOfNullableWritesTheValue()
        {
            var s = new JSONSerializer();
            // WriteAny receives a boxed int, not a nullable, and must write just its value.
            Serializer<int?>.WriteAny(s, 5);
            Assert.Equal("5", s.ToString());
        }

        [Fact]
        public void DateFormatTypeDecidesHowDatesAreWritten()
        {
            var when = new DateTime(2020, 5, 6, 7, 8, 9);
            CultureInfo culture = CultureInfo.CurrentCulture;
            // The Thai culture uses a non-Gregorian calendar by default, so writing under it shows
            // whether a format depends on the current culture. Reading under the invariant culture
            // then checks that the text carries the same moment.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            try
            {
                foreach (var format in new[] { DateFormatType.FullDate, DateFormatType.ShortDate, DateFormatType.XML })
                {
                    string text = JSONSerializer.ToJSONString(new Dated { When = when }, new JSONSerializerSettings { DateFormatType = format });
                    CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
                    // ShortDate keeps only the date part, so it reads back at midnight of that
                    // day.
                    Assert.Equal(format == DateFormatType.ShortDate ? when.Date : when, JSONDeserializer.FromJSONString<Dated>(text).When);
                    CultureInfo.CurrentCulture = new CultureInfo("th-TH");
                }
                Assert.Equal("\"2020-05-06T07:08:09\"", JSONSerializer.ToJSONString(when, new JSONSerializerSettings { DateFormatType = DateFormatType.XML }));
                // UnixSeconds writes a bare number rather than a quoted string.
                Assert.Equal("1588748889", JSONSerializer.ToJSONString(when, new JSONSerializerSettings { DateFormatType = DateFormatType.UnixSeconds }));
            }
            finally
            {
                // Restores the culture so later tests run under the one they started with.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void EqualButDistinctChildIsNotACycle()
        {
            var same = new Same { V = 1, Child = new Same { V = 1 } };
            // The child equals its parent but is a different object, so Exception mode must not
            // throw.
            Assert.Equal("{\"V\":1,\"Child\":{\"V\":1}}", JSONSerializer.ToJSONString(same, RecursionHandling.Exception));
        }
    }
}
