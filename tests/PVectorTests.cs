/*
 * Tests PVector, which keeps a separate map for each kind of value (double, long, bool, string and
 * nested vector), so one key can hold a value of every kind at once. Sample builds a vector with
 * each kind, and the round-trip tests push it through byte arrays, the SAFEARRAY form and a
 * temporary file, then compare the result with IsEqualByValues. Other tests cover deserializing
 * into a vector that already holds values, deep cloning, the ToString layout, and PVectorUtils
 * parsing key=value tokens without regard to the current culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using pvector_csharp;
using Xunit;

namespace BackEnd.Tests
{
    /// <summary>
    /// Tests of PVector's typed values, its byte format and PVectorUtils.
    /// </summary>
    public class PVectorTests
    {
        /// <summary>
        /// A vector with each kind of value, an empty string and a nested vector.
        /// </summary>
        private static PVector Sample()
        {
            // The inner vector holds a negative long and a non-ASCII character, so a round trip
            // checks signed values and string encoding inside a nested vector.
            PVector inner = new PVector();
            inner.SetLong("n", -3);
            inner.SetString("s", "inn\u00e9");

            PVector p = new PVector();
            p.SetDouble("d", -2.25);
            // long.MaxValue checks that the full 64-bit range survives, and the empty string under
            // "e" checks a zero-length string.
            p.SetLong("l", long.MaxValue);
            p.SetBool("b", true);
            p.SetBool("f", false);
            p.SetString("s", "hello world");
            p.SetString("e", "");
            p.SetPV("inner", inner);
            return p;
        }

        [Fact]
        public void EachKindIsSetReadAndRemovedUnderTheSameKey()
        {
            PVector p = new PVector();
            PVector nested = new PVector();
            // All five setters use the same key "k", and the Has checks below show that each kind
            // keeps its own entry.
            p.SetDouble("k", 1.5);
            p.SetLong("k", 7);
            p.SetBool("k", true);
            p.SetString("k", "text");
            p.SetPV("k", nested);

            Assert.True(p.HasDouble("k") && p.HasLong("k") && p.HasBool("k") && p.HasString("k") && p.HasPV("k"));
            Assert.Equal(1.5, p.GetDouble("k"));
            // GetFloat reads the double stored under "k"; 1.5 is exact as a float, so the equality
            // holds.
            Assert.Equal(1.5f, p.GetFloat("k"));
            Assert.Equal(1.5, p.Doubles["k"]);
            Assert.Equal(7, p.GetLong("k"));
            Assert.True(p.GetBool("k"));
            Assert.Equal("text", p.GetString("k"));
            // Assert.Same shows that the indexer returns the stored instance itself, not a copy.
            Assert.Same(nested, p["k"]);
            PVector other = new PVector();
            p["k"] = other;
            Assert.Same(other, p.GetPV("k"));

            p.RemoveDouble("k");
            p.RemoveLong("k");
            p.RemoveBool("k");
            p.RemoveString("k");
            p.RemovePV("k");
            // A second RemoveDouble on a key that is already gone must not throw.
            p.RemoveDouble("k");

            Assert.False(p.HasDouble("k") || p.HasLong("k") || p.HasBool("k") || p.HasString("k") || p.HasPV("k"));
            // Reading a missing key throws KeyNotFoundException rather than returning a default.
            Assert.Throws<KeyNotFoundException>(() => p.GetDouble("k"));
            Assert.Throws<KeyNotFoundException>(() => p.GetString("k"));
            Assert.Throws<KeyNotFoundException>(() => p["k"]);
        }

        [Fact]
        public void ByteArrayRoundTripKeepsEveryKindAndNestedVectors()
        {
            PVector p = Sample();

            PVector copy = PVector.CreateFromByteArray(p.SerializeToByteArray());

            Assert.True(copy.IsEqualByValues(p));
            Assert.Equal("inn\u00e9", copy["inner"].GetString("s"));
        }

        [Fact]
        public void CorruptBuffersFailWithDeserializationError()
        {
            byte[] buf = Sample().SerializeToByteArray();
            byte[] tooLarge = (byte[])buf.Clone();
            // The first field is the count of doubles, in the machine's byte order.
            BitConverter.GetBytes(int.MaxValue).CopyTo(tooLarge, 0);

            // A count of int.MaxValue makes the reader fail; the failure arrives as a plain
            // Exception with this message, wrapping an InvalidDataException.
            Exception e = Assert.Throws<Exception>(() => PVector.CreateFromByteArray(tooLarge));
            Assert.Equal("PVector deserialization error.", e.Message);
            Assert.IsType<InvalidDataException>(e.InnerException);

            // buf[..^1] drops the last byte, and a truncated buffer fails with the same message.
            e = Assert.Throws<Exception>(() => PVector.CreateFromByteArray(buf[..^1]));
            Assert.Equal("PVector deserialization error.", e.Message);
        }

        [Fact]
        public void SafeArrayAndFileRoundTrips()
        {
            PVector p = Sample();

            PVector fromArray = new PVector();
            // The SAFEARRAY form is a second serialization path and must keep the same values.
            fromArray.DeserializeFromSAFEARRAY(p.SerializeToSAFEARRAY());
            Assert.True(fromArray.IsEqualByValues(p));

            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, p.SerializeToByteArray());
                Assert.True(PVector.LoadFromFile(path).IsEqualByValues(p));
            }
            finally
            {
                // The temporary file is deleted in finally, so it goes away even when an assertion
                // fails.
                File.Delete(path);
            }
        }

        [Fact]
        public void DeserializingIntoAVectorOverwritesItsKeysAndKeepsTheOthers()
        {
            PVector p = Sample();
            PVector target = new PVector();
            target.SetDouble("d", 99);
            target.SetLong("l", 1);
            target.SetBool("b", false);
            target.SetString("s", "old");
            target.SetPV("inner", new PVector());
            target.SetLong("keep", 7);

            // Keys present in the buffer overwrite the target's values, while "keep" is not in the
            // buffer and survives.
            target.DeserializeFromBYTEarray(p.SerializeToByteArray());

            Assert.Equal(7, target.GetLong("keep"));
            target.RemoveLong("keep");
            // Once "keep" is removed, equality proves that every other old value was replaced and
            // nothing extra remains.
            Assert.True(target.IsEqualByValues(p));
        }

        [Fact]
        public void CloneIsDeepAndEqualityNeedsTheSameKeysAndNestedValues()
        {
            PVector p = Sample();
            PVector clone = p.Clone();
            Assert.True(clone.IsEqualByValues(p));

            // Changing the clone's nested vector leaves the original unchanged, which shows the
            // clone is deep.
            clone["inner"].SetLong("n", 4);
            Assert.Equal(-3, p["inner"].GetLong("n"));
            Assert.False(clone.IsEqualByValues(p));

            PVector otherKeys = p.Clone();
            // The entry count stays the same but the key differs, so equality must compare keys,
            // not only counts.
            otherKeys.RemoveBool("f");
            otherKeys.SetBool("g", false);
            Assert.False(otherKeys.IsEqualByValues(p));
        }

        [Fact]
        public void ToStringListsEachKind()
        {
            PVector inner = new PVector();
            inner.SetLong("n", 2);
            PVector p = new PVector();
            p.SetDouble("d", 0.5);
            p.SetLong("l", -7);
            p.SetBool("b", true);
            p.SetString("s", "text");
            p.SetPV("v", inner);

            // Entries come out in the order doubles, longs, bools, strings, vectors, each followed
            // by ", "; bools print as yes, and strings and nested vectors are quoted.
            Assert.Equal("d=0.5, l=-7, b=yes, s=\"text\", v=\"n=2, \", ", p.ToString());
        }

        [Fact]
        public void UtilsReadKeyValueTokensAndSkipTheRest()
        {
            // "junk" has no '=', so it is skipped and only two doubles are read.
            PVector p = PVectorUtils.CreatePVectorOfDoublesFromString("x=1.5 y=-2 junk");

            Assert.Equal(2, p.Doubles.Count);
            Assert.Equal(1.5, p.GetDouble("x"));
            Assert.Equal(-2, p.GetDouble("y"));

            // AddDoubles returns the same vector, overwriting x and keeping y.
            Assert.Same(p, PVectorUtils.AddDoubles(p, "x=4"));
            Assert.Equal(4, p.GetDouble("x"));
            Assert.Equal(-2, p.GetDouble("y"));

            // A decimal comma culture must not change how "1.5" reads.
            CultureInfo culture = CultureInfo.CurrentCulture;
            // de-DE uses a comma as its decimal separator.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(1.5, PVectorUtils.AddDoubles(p, "x=1.5").GetDouble("x"));
            }
            finally
            {
                // The culture is restored so that later tests on this thread read numbers as
                // before.
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
