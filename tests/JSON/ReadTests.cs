/*
 * Checks how JSONDeserializer reads values. Cases include enums by name or number, nullable
 * structs that read themselves through IJSONDeserializable, and members typed as a base class or
 * interface. Also covered are reused readers, untyped numbers, exponent notation, non-generic
 * collections and string escapes. Several tests first write with JSONSerializer, so the reader
 * gets exactly what the writer produces.
 */
using System;
using System.Collections;
using JSON;
using Xunit;

namespace Tests.JSON
{
    public enum Color { Red, Green, Blue }

    public class Paint
    {
        public Color Color;
        public Color? Other;
    }

    /// <summary>
    /// Reads itself from a two-element array, checking each bracket and the comma with ExpectSkip.
    /// [3,4] sets X to 3 and Y to 4, and any other token throws.
    /// </summary>
    public struct SPoint : IJSONDeserializable
    {
        public int X, Y;

        public void Deserialize(JSONDeserializer input)
        {
            ReaderHelper.ExpectSkip(input.Reader, TokenType.ArrayBegin, "[");
            X = input.Read<int>();
            ReaderHelper.ExpectSkip(input.Reader, TokenType.Comma, ",");
            Y = input.Read<int>();
            ReaderHelper.ExpectSkip(input.Reader, TokenType.ArrayEnd, "]");
        }
    }

    /// <summary>
    /// Holds the struct as a nullable member to test that path inside an object.
    /// </summary>
    public class Shape
    {
        public SPoint? Corner;
    }

    public interface IPet { }

    public class Animal
    {
        public string Name;
    }

    public class Dog : Animal, IPet
    {
        public string Breed;
    }

    /// <summary>
    /// Both members are declared as a base class or an interface. To create a Dog, the reader has
    /// to learn the concrete type from the text.
    /// </summary>
    public class Home
    {
        public Animal Animal;
        public IPet Pet;
    }

    /// <summary>
    /// Amounts and Tiny share the member name Small, so text written from one reads into the other.
    /// </summary>
    public class Amounts
    {
        public decimal Small;
    }

    public class Tiny
    {
        public double Small;
    }

    public class Bag
    {
        public IList List;
        public IDictionary Map;
    }

    public class ReadTests
    {
        [Fact]
        public void EnumsReadByNameAndNumberAndRejectOtherTokens()
        {
            Assert.Equal(Color.Green, JSONDeserializer.FromJSONString<Color>("\"Green\""));
            // The number 2 selects the third member, Blue.
            Assert.Equal(Color.Blue, JSONDeserializer.FromJSONString<Color>("2"));
            Paint paint = JSONDeserializer.FromJSONString<Paint>("{\"Color\":\"Blue\",\"Other\":1}");
            Assert.Equal(Color.Blue, paint.Color);
            // A nullable enum member reads the number 1 as Green.
            Assert.Equal(Color.Green, paint.Other);
            // An array token where an enum is expected throws UnexpectedToken.
            Assert.Throws<UnexpectedToken>(() => JSONDeserializer.FromJSONString<Color>("[]"));
        }

        [Fact]
        public void NullableDeserializableStructReadsValueAndNull()
        {
            Assert.Equal(4, JSONDeserializer.FromJSONString<SPoint?>("[3,4]").Value.Y);
            // null gives an empty nullable without calling Deserialize, which would reject a token
            // that is not "[".
            Assert.Null(JSONDeserializer.FromJSONString<SPoint?>("null"));
            Assert.Equal(3, JSONDeserializer.FromJSONString<Shape>("{\"Corner\":[3,4]}").Corner.Value.X);
        }

        [Fact]
        public void UntypedReadOfNullableGivesNullOrValue()
        {
            Assert.Null(JSONDeserializer.FromJSONString("null", typeof(SPoint?)));
            Assert.Null(JSONDeserializer.FromJSONString("null", typeof(Color?)));
            Assert.Equal(Color.Red, JSONDeserializer.FromJSONString("\"Red\"", typeof(Color?)));
        }

        [Fact]
        public void TypeNameSelectsTheWrittenType()
        {
            var home = new Home { Animal = new Dog { Name = "Rex", Breed = "collie" }, Pet = new Dog { Breed = "pug" } };
            // Writes with the third argument set to true; the test relies on this to put the
            // written type names in the text.
            string text = JSONSerializer.ToJSONString(home, RecursionHandling.None, true);

            Home back = JSONDeserializer.FromJSONString<Home>(text);

            Dog dog = Assert.IsType<Dog>(back.Animal);
            Assert.Equal("Rex", dog.Name);
            Assert.Equal("collie", dog.Breed);
            Assert.Equal("pug", Assert.IsType<Dog>(back.Pet).Breed);
        }

        [Fact]
        public void AReaderGivenANewInputReadsIt()
        {
            var reader = new JSONReader("1");
            var deserializer = new JSONDeserializer(reader);
            Assert.Equal(1, deserializer.Read<int>());
            // Attach gives the same reader new text, and the deserializer built on it reads that
            // text next.
            reader.Attach("[2]");
            Assert.Equal(new[] { 2 }, deserializer.Read<int[]>());
        }

        [Fact]
        public void FloatingPointTypeChoosesTheUntypedNumber()
        {
            var settings = new JSONDeserializerSettings { FloatingPointType = FloatingPointType.Float };
            // With FloatingPointType set to Float, an untyped 1.5 comes back as a float; by
            // default it comes back as a double.
            Assert.Equal(1.5f, Assert.IsType<float>(JSONDeserializer.FromJSONString("1.5", settings)));
            Assert.Equal(1.5, Assert.IsType<double>(JSONDeserializer.FromJSONString("1.5")));
        }

        [Fact]
        public void ExponentsReadIntoDecimalAndLong()
        {
            // 1.5E-05 moves the point five places left, giving 0.000015.
            Assert.Equal(0.000015m, JSONDeserializer.FromJSONString<decimal>("1.5E-05"));
            Assert.Equal(0.000015m, JSONDeserializer.FromJSONString<decimal?>("1.5E-05"));
            // 1.5E+3 is 1500, a whole number, so it fits a long.
            Assert.Equal(1500L, JSONDeserializer.FromJSONString<long>("1.5E+3"));
            // The double may be written in exponent form; reading it as a decimal must still give
            // 0.0000001.
            string text = JSONSerializer.ToJSONString(new Tiny { Small = 1E-07 });
            Assert.Equal(0.0000001m, JSONDeserializer.FromJSONString<Amounts>(text).Small);
        }

        [Fact]
        public void NonGenericListAndDictionaryMembersAreRead()
        {
            Bag bag = JSONDeserializer.FromJSONString<Bag>("{\"List\":[1,\"a\"],\"Map\":{\"k\":2}}");
            // The number comes back as a boxed int and the string as a string.
            Assert.Equal(new object[] { 1, "a" }, bag.List);
            Assert.Equal(2, bag.Map["k"]);
        }

        [Fact]
        public void BackspaceAndFormFeedEscapesAreRead()
        {
            // \b and \f escapes are read in both double- and single-quoted strings, and the
            // writer's own escaping of them reads back.
            Assert.Equal("x\by\fz", JSONDeserializer.FromJSONString<string>("\"x\\by\\fz\""));
            Assert.Equal("x\by\fz", JSONDeserializer.FromJSONString<string>("'x\\by\\fz'"));
            Assert.Equal("x\by", JSONDeserializer.FromJSONString<string>(JSONSerializer.ToJSONString("x\by")));
        }
    }
}
