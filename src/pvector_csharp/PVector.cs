/*
 * Stores named values in five concurrent maps (doubles, longs, bools, strings and nested PVector
 * instances) and turns a whole tree of them into a flat byte buffer and back. Serialization first
 * sizes the buffer with the SizeOf overloads. Put then walks the five maps in a fixed order
 * through the PutGet overloads, which write the layout when bWrite is true and read the same
 * layout when it is false. Get and DeserializeFromBYTEarray read the maps back in that same order,
 * so these methods must stay in step. SizeOf2 supplies per-type byte widths for the sizing, and
 * PVectorUtils builds vectors of doubles from "key=value" text.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;



using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;

using System.ServiceModel;

namespace pvector_csharp
{
    /// <summary>
    /// A key may appear in several maps at once, because each value type has its own map; for
    /// example, "a" can be both a double and a string without conflict.
    /// </summary>
    public class PVector
    {
        /// <summary>
        /// These fields are passed by ref into the PutGet overloads, and in read mode those
        /// overloads add entries into the map they are given.
        /// </summary>
        private ConcurrentDictionary<String, double> mapDouble = new ConcurrentDictionary<String, double>();
        private ConcurrentDictionary<String, long> mapLong = new ConcurrentDictionary<String, long>();
        private ConcurrentDictionary<String, bool> mapBool = new ConcurrentDictionary<String, bool>();
        private ConcurrentDictionary<String, string> mapString = new ConcurrentDictionary<String, string>();
        /// <summary>
        /// Nested vectors make a PVector a tree; copying, sizing, serializing, printing and
        /// comparing all recurse through this map.
        /// </summary>
        private ConcurrentDictionary<String, PVector> mapPV = new ConcurrentDictionary<String, PVector>();

        public PVector()
        {
        }

        //Copy Constructor
        public PVector(PVector p)
        {
            // Building each new dictionary from the source copies its entries, so later Set or
            // Remove calls on either vector do not affect the other.
            this.mapBool = new ConcurrentDictionary<String, bool>(p.mapBool);
            this.mapDouble = new ConcurrentDictionary<String, double>(p.mapDouble);
            this.mapLong = new ConcurrentDictionary<String, long>(p.mapLong);
            this.mapString = new ConcurrentDictionary<String, string>(p.mapString);

            // Nested vectors are cloned one by one rather than copied as references, so the copy
            // shares no PVector with the source at any depth.
            this.mapPV = new ConcurrentDictionary<String, PVector>();
            foreach (KeyValuePair<String, PVector> k in p.mapPV)
            {
                // Clone calls this constructor on the child, so the deep copy recurses down the
                // whole tree.
                this.mapPV.TryAdd(k.Key, k.Value.Clone());
            }
        }

        //Clone lile CopyConstructor
        public PVector Clone()
        {
            // Clone is exactly the copy constructor, so it gives the same deep copy of nested
            // vectors.
            return new PVector(this);
        }

        /// <summary>
        /// A key that is absent is a no-op, so the Remove methods never throw for unknown keys.
        /// </summary>
        public void RemoveDouble(String x)
        {
            if (this.mapDouble.ContainsKey(x))
            {
                this.mapDouble.TryRemove(x, out _);
            }
        }
        public void RemoveLong(String x)
        {
            if (this.mapLong.ContainsKey(x))
            {
                this.mapLong.TryRemove(x, out _);
            }
        }
        public void RemoveString(String x)
        {
            if (this.mapString.ContainsKey(x))
            {
                this.mapString.TryRemove(x, out _);
            }

        }
        public void RemoveBool(String x)
        {
            if (this.mapBool.ContainsKey(x))
            {
                this.mapBool.TryRemove(x, out _);
            }
        }
        public void RemovePV(String x)
        {
            if (this.mapPV.ContainsKey(x))
            {
                this.mapPV.TryRemove(x, out _);
            }
        }
        /// <summary>
        /// The ConcurrentDictionary indexer throws KeyNotFoundException for an absent key, so the
        /// Get methods expect callers to check with the matching Has method first.
        /// </summary>
        public double GetDouble(String x)
        {
            return this.mapDouble[x];
        }
        /// <summary>
        /// There is no float map; a float is the stored double narrowed by a cast, so precision
        /// beyond float range or digits is lost on read.
        /// </summary>
        public float GetFloat(String x)
        {
            return (float)this.mapDouble[x];
        }
        public long GetLong(String x)
        {
            return this.mapLong[x];
        }
        public bool GetBool(String x)
        {
            return this.mapBool[x];
        }
        public string GetString(String x)
        {
            return this.mapString[x];
        }
        /// <summary>
        /// The stored instance is returned itself, not a copy, so changes to the result change this
        /// vector's child.
        /// </summary>
        public PVector GetPV(String x)
        {
            return this.mapPV[x];
        }
        /// <summary>
        /// The Set methods add a new key or overwrite an existing value of the same type only; maps
        /// of other types keep their own entry for that key.
        /// </summary>
        public void SetDouble(String x, double v)
        {
            this.mapDouble[x] = v;
        }
        public void SetLong(String x, long v)
        {
            this.mapLong[x] = v;
        }
        public void SetBool(String x, bool v)
        {
            this.mapBool[x] = v;
        }
        public void SetString(String x, string v)
        {
            this.mapString[x] = v;
        }
        /// <summary>
        /// The reference is stored as given, so the caller and this vector share the child
        /// afterwards.
        /// </summary>
        public void SetPV(String x, PVector v)
        {
            this.mapPV[x] = v;
        }
        public bool HasDouble(String x)
        {
            return this.mapDouble.ContainsKey(x);
        }
        public bool HasLong(String x)
        {
            return this.mapLong.ContainsKey(x);
        }
        public bool HasBool(String x)
        {
            return this.mapBool.ContainsKey(x);
        }
        public bool HasString(String x)
        {
            return this.mapString.ContainsKey(x);
        }
        public bool HasPV(String x)
        {
            return this.mapPV.ContainsKey(x);
        }
        
        /// <summary>
        /// This exposes the live double map, not a copy; edits through it change this vector and
        /// its serialized size.
        /// </summary>
        public ConcurrentDictionary<String, double> Doubles { get { return this.mapDouble; } }
        /// <summary>
        /// The indexer reads and writes only nested vectors; the scalar maps have no indexer.
        /// </summary>
        public PVector this[string key]
        {
            get { return this.GetPV(key); }
            set { this.SetPV(key, value); }
        }
        /// <summary>
        /// Entries are printed map by map (doubles, longs, bools, strings, then nested vectors),
        /// each followed by ", ", including the last one. For example, a vector with double a=1.5
        /// and bool b=true gives "a=1.5, b=yes, ".
        /// </summary>
        public override string ToString()
        {
            string s = "";
            // Doubles and longs use the default ToString, so their text follows the current
            // culture.
            foreach (KeyValuePair<String, double> p in this.mapDouble)
            {
                s += string.Format("{0}={1}, ", p.Key, p.Value.ToString());
            }
            foreach (KeyValuePair<String, long> p in this.mapLong)
            {
                s += string.Format("{0}={1}, ", p.Key, p.Value.ToString());
            }
            foreach (KeyValuePair<String, bool> p in this.mapBool)
            {
                // Bools are printed as yes or no rather than True or False.
                s += string.Format("{0}={1}, ", p.Key, (p.Value ? "yes":"no"));
            }
            foreach (KeyValuePair<String, string> p in this.mapString)
            {
                s += string.Format("{0}=\"{1}\", ", p.Key, p.Value.ToString());
            }
            foreach (KeyValuePair<String, PVector> p in this.mapPV)
            {
                // A nested vector is printed by recursing into its ToString and wrapping the
                // result in quotes, like a string value.
                s += string.Format("{0}=\"{1}\", ", p.Key, p.Value.ToString());
            }


            return s;
        }

        //GROUP of serialization methods  to send PVector as SAFEARRAY via COM+
        public Array SerializeToSAFEARRAY()
        {
            // The SAFEARRAY form is the same byte array as SerializeToByteArray, returned typed as
            // Array.
            return this.SerializeToByteArray();
        }
        public void DeserializeFromSAFEARRAY(Array arr)
        {
            // The as cast yields null for any array that is not a byte[], and the read that
            // follows then throws.
            DeserializeFromBYTEarray(arr as byte[]);
        }

        //GROUP of serialization methods to send PVector across WCF/.Net Remoting boundaries
        public byte[] SerializeToByteArray()
        {
            // The buffer is sized exactly, so SizeOf must count every byte that Put writes. For
            // one double "a"=1.5 and nothing else: doubles 4+8+(4+2)=18, plus 4 for each of the
            // four empty maps, giving 34 bytes.
            byte[] buf = new byte[SizeOf(this)];
            // The helpers are called on this, but they use only the vector passed in and the
            // buffer.
            Put(buf, 0, this);
            return buf;
        }

        //GROUP of serialization methods to send PVector across WCF/.Net Remoting boundaries
        public static PVector CreateFromByteArray(byte[] data)
        {
            // The wrap keeps the original failure as the inner exception, which covers a short
            // buffer, a bad length field and too deep a nesting.
            PVector p = new PVector();
            try
            {
                p.DeserializeFromBYTEarray(data);
            }
            catch(Exception e)
            {
                // Any exception, including InvalidDataException from CheckLength, reaches the
                // caller as this one generic Exception.
                throw new Exception("PVector deserialization error.", e);
            }
            return p;
        }
        //GROUP of serialization methods to send PVector across WCF/.Net Remoting boundaries
        public void DeserializeFromBYTEarray(byte[] buf)
        {
            // Entries are added into the existing maps with AddOrUpdate, so reading into a
            // non-empty vector merges with its contents, and buffer values win on equal keys.
            int idx = 0;

            // The order double, long, bool, string, nested must match Put, because the format has
            // no type tags to tell the maps apart.
            idx = PutGet(buf, idx, ref mapDouble, false);
            idx = PutGet(buf, idx, ref mapLong, false);
            idx = PutGet(buf, idx, ref mapBool, false);
            idx = PutGet(buf, idx, ref mapString, false);
            idx = PutGet(buf, idx, ref mapPV, false);
        }


        /// <summary>
        /// Unlike CreateFromByteArray, errors from reading or parsing the file reach the caller
        /// unwrapped.
        /// </summary>
        public static PVector LoadFromFile(string fileName)
        {
            byte[] arr = System.IO.File.ReadAllBytes(fileName);
            PVector p = new PVector();
            p.DeserializeFromBYTEarray(arr);
            return p;
        }

        //=============MARSHAL METHODS BELOWE==============
        private int SizeOf(string s)
        {
            // A string costs a four-byte length plus two bytes per UTF-16 char, matching the
            // string PutGet; "abc" takes 4+6=10 bytes. A null string throws here.
            return 4 + 2 * s.Length;
        }
        /// <summary>
        /// This overload serves the fixed-width value maps: a four-byte count, then each value's
        /// width from SizeOf2 times the count, plus each key's string size. For two bools "p" and
        /// "qr": 4+1*2+6+8=20.
        /// </summary>
        private int SizeOf<T>(ConcurrentDictionary<String, T> amap)
        {
            // A T that has no SizeOf2 entry throws KeyNotFoundException; string and PVector maps
            // use their own overloads instead.
            int sizeOf = 4 + SizeOf2.TypeSizes[typeof(T)] * amap.Count;
            foreach (String s in amap.Keys)
            {
                sizeOf += SizeOf(s);
            }

            return sizeOf;
        }
        /// <summary>
        /// String values vary in length, so each value is sized on its own after the four-byte
        /// count.
        /// </summary>
        private int SizeOf(ConcurrentDictionary<String, string> amap)
        {
            int sizeOf = 4;
            foreach (KeyValuePair<String, string> p in amap)
            {
                sizeOf += SizeOf(p.Key);
                sizeOf += SizeOf(p.Value);
            }
            return sizeOf;
        }
        /// <summary>
        /// Nested vectors are sized by recursing through SizeOf(PVector), mirroring how Put writes
        /// them.
        /// </summary>
        private int SizeOf(ConcurrentDictionary<String, PVector> amap)
        {
            int sizeOf = 4;
            foreach (KeyValuePair<String, PVector> p in amap)
            {
                sizeOf += SizeOf(p.Key);
                sizeOf += SizeOf(p.Value);
            }
            return sizeOf;
        }
        /// <summary>
        /// The total is the sum of the five maps' sizes; there is no extra header, so an empty
        /// vector is 20 bytes (five zero counts).
        /// </summary>
        private int SizeOf(PVector v)
        {
            int sizeOf = 0;

            sizeOf += this.SizeOf<double>(v.mapDouble);
            sizeOf += this.SizeOf<long>(v.mapLong);
            sizeOf += this.SizeOf<bool>(v.mapBool);
            sizeOf += this.SizeOf(v.mapString);
            sizeOf += this.SizeOf(v.mapPV);

            return sizeOf;
        }

        /// <summary>
        /// The check rejects a negative count or one that cannot fit, assuming each item needs at
        /// least minItemSize bytes. For example, with 10 bytes left and minItemSize 2, a count of 6
        /// fails because 10/2 is 5. This stops a corrupt length from allocating a huge array or
        /// reading past the end.
        /// </summary>
        private static void CheckLength(byte[] buf, int idx, int count, int minItemSize)
        {
            // Dividing the remaining bytes, rather than multiplying the count, keeps a large count
            // from overflowing int.
            if (count < 0 || count > (buf.Length - idx) / minItemSize)
            {
                throw new InvalidDataException("Length field exceeds the remaining buffer.");
            }
        }

        /// <summary>
        /// Each PutGet overload writes v at idx when bWrite is true, or reads into v when it is
        /// false, and returns the index just past the bytes used; callers chain the returned index.
        /// </summary>
        private int PutGet(byte[] buf, int idx, ref int v, bool bWrite)
        {
            if (bWrite)
            {
                // The int is stored in x and its four bytes are taken from y0 to y3 in that order;
                // the read branch fills y0 to y3 and takes back x, so both halves use the same
                // byte order.
                IntStringyfi a = default(IntStringyfi);
                a.x = v;
                buf[idx++] = a.y0;
                buf[idx++] = a.y1;
                buf[idx++] = a.y2;
                buf[idx++] = a.y3;
                return idx;
            }

            IntStringyfi b = default(IntStringyfi);
            b.x = 0;
            b.y0 = buf[idx++];
            b.y1 = buf[idx++];
            b.y2 = buf[idx++];
            b.y3 = buf[idx++];
            v = b.x;
            return idx;

        }

        /// <summary>
        /// Same scheme as the int overload with eight bytes, used for long values in the long map.
        /// </summary>
        private int PutGet(byte[] buf, int idx, ref long v, bool bWrite)
        {
            if (bWrite)
            {
                LongStringyfi a = default(LongStringyfi);
                a.x = v;
                buf[idx++] = a.y0;
                buf[idx++] = a.y1;
                buf[idx++] = a.y2;
                buf[idx++] = a.y3;
                buf[idx++] = a.y4;
                buf[idx++] = a.y5;
                buf[idx++] = a.y6;
                buf[idx++] = a.y7;
                return idx;
            }

            LongStringyfi b = default(LongStringyfi);
            b.x = 0;
            b.y0 = buf[idx++];
            b.y1 = buf[idx++];
            b.y2 = buf[idx++];
            b.y3 = buf[idx++];
            b.y4 = buf[idx++];
            b.y5 = buf[idx++];
            b.y6 = buf[idx++];
            b.y7 = buf[idx++];
            v = b.x;
            return idx;

        }

        /// <summary>
        /// A bool takes one byte, 1 or 0, matching its SizeOf2 width of 1.
        /// </summary>
        private int PutGet(byte[] buf, int idx, ref bool v, bool bWrite)
        {
            if (bWrite)
            {
                buf[idx++] = (v) ? (Byte)1 : (Byte)0;
                return idx;
            }

            // Any non-zero byte reads as true, not just 1.
            v = buf[idx++] > 0;
            return idx;
        }

        /// <summary>
        /// A char takes two bytes, which is why SizeOf counts strings at two bytes per character.
        /// </summary>
        private int PutGet(byte[] buf, int idx, ref char v, bool bWrite)
        {
            if (bWrite)
            {
                CharStringyfi a = default(CharStringyfi);
                a.x = v;
                buf[idx++] = a.y0;
                buf[idx++] = a.y1;
                return idx;
            }

            CharStringyfi b = default(CharStringyfi);
            b.x = (char)0;
            b.y0 = buf[idx++];
            b.y1 = buf[idx++];
            v = b.x;
            return idx;

        }
        private int PutGet(byte[] buf, int idx, ref double v, bool bWrite)
        {
            if (bWrite)
            {
                DoubleStringyfi a = default(DoubleStringyfi);
                a.x = v;
                buf[idx++] = a.y0;
                buf[idx++] = a.y1;
                buf[idx++] = a.y2;
                buf[idx++] = a.y3;
                buf[idx++] = a.y4;
                buf[idx++] = a.y5;
                buf[idx++] = a.y6;
                buf[idx++] = a.y7;

                return idx;
            }

            DoubleStringyfi b = default(DoubleStringyfi);
            b.x = 0;
            b.y0 = buf[idx++];
            b.y1 = buf[idx++];
            b.y2 = buf[idx++];
            b.y3 = buf[idx++];
            b.y4 = buf[idx++];
            b.y5 = buf[idx++];
            b.y6 = buf[idx++];
            b.y7 = buf[idx++];

            v = b.x;
            return idx;

        }
        /// <summary>
        /// A string is written as its int length followed by each UTF-16 char. On read, the length
        /// is checked against the remaining buffer before the char array is allocated.
        /// </summary>
        private int PutGet(byte[] buf, int idx, ref string v, bool bWrite)
        {
            if (bWrite)
            {
                // v must not be null here, since its Length is read.
                int leng = v.Length;
                idx = this.PutGet(buf, idx, ref leng, bWrite);
                foreach (Char s in v.ToCharArray())
                {
                    Char c = s;
                    idx = this.PutGet(buf, idx, ref c, bWrite);
                }
            }
            else
            {

                int leng = 0;
                idx = this.PutGet(buf, idx, ref leng, bWrite);
                // Each char needs 2 bytes, so the length can be at most half the remaining bytes.
                CheckLength(buf, idx, leng, 2);
                Char[] chars = new Char[leng];
                for (int i = 0; i < leng; i++)
                {
                    Char c = new Char();
                    idx = this.PutGet(buf, idx, ref c, bWrite);
                    chars[i] = c;
                }
                v = new string(chars);
            }

            return idx;
        }
        /// <summary>
        /// The four map overloads share one layout: an int count, then for each entry the key
        /// string followed by the value. In read mode each pair is added into amap.
        /// </summary>
        private int PutGet(byte[] buf, int idx, ref ConcurrentDictionary<String, long> amap, bool bWrite)
        {
            if (bWrite)
            {
                int sz = amap.Count;
                idx = this.PutGet(buf, idx, ref sz, bWrite);
                foreach (KeyValuePair<String, long> p in amap)
                {
                    string k = p.Key;
                    long v = p.Value;
                    idx = this.PutGet(buf, idx, ref k, bWrite);
                    idx = this.PutGet(buf, idx, ref v, bWrite);
                }
            }
            else
            {
                int sz = 0;
                idx = this.PutGet(buf, idx, ref sz, bWrite);
                // minItemSize 4 is the least an entry can take, since its key alone has a
                // four-byte length.
                CheckLength(buf, idx, sz, 4);
                String k = "";
                long v = 0;
                for (int i = 0; i < sz; i++)
                {
                    idx = this.PutGet(buf, idx, ref k, bWrite);
                    idx = this.PutGet(buf, idx, ref v, bWrite);
                    // AddOrUpdate makes a repeated key in the buffer keep its last value rather
                    // than throw.
                    amap.AddOrUpdate(k, v, (key, val) => v);
                }

            }
            return idx;
        }
        private int PutGet(byte[] buf, int idx, ref ConcurrentDictionary<String, double> amap, bool bWrite)
        {
            if (bWrite)
            {
                int sz = amap.Count;
                idx = this.PutGet(buf, idx, ref sz, bWrite);
                foreach (KeyValuePair<String, double> p in amap)
                {
                    string k = p.Key;
                    double v = p.Value;
                    idx = this.PutGet(buf, idx, ref k, bWrite);
                    idx = this.PutGet(buf, idx, ref v, bWrite);
                }
            }
            else
            {
                int sz = 0;
                idx = this.PutGet(buf, idx, ref sz, bWrite);
                CheckLength(buf, idx, sz, 4);
                String k = "";
                double v = 0;
                for (int i = 0; i < sz; i++)
                {
                    idx = this.PutGet(buf, idx, ref k, bWrite);
                    idx = this.PutGet(buf, idx, ref v, bWrite);
                    amap.AddOrUpdate(k, v, (key, val) => v);
                }

            }
            return idx;
        }
        private int PutGet(byte[] buf, int idx, ref ConcurrentDictionary<String, bool> amap, bool bWrite)
        {
            if (bWrite)
            {
                int sz = amap.Count;
                idx = this.PutGet(buf, idx, ref sz, bWrite);
                foreach (KeyValuePair<String, bool> p in amap)
                {
                    string k = p.Key;
                    bool v = p.Value;
                    idx = this.PutGet(buf, idx, ref k, bWrite);
                    idx = this.PutGet(buf, idx, ref v, bWrite);
                }
            }
            else
            {
                int sz = 0;
                idx = this.PutGet(buf, idx, ref sz, bWrite);
                CheckLength(buf, idx, sz, 4);
                String k = "";
                bool v = false;
                for (int i = 0; i < sz; i++)
                {
                    idx = this.PutGet(buf, idx, ref k, bWrite);
                    idx = this.PutGet(buf, idx, ref v, bWrite);
                    amap.AddOrUpdate(k, v, (key, val) => v);
                }

            }
            return idx;
        }
        private int PutGet(byte[] buf, int idx, ref ConcurrentDictionary<String, string> amap, bool bWrite)
        {
            if (bWrite)
            {
                int sz = amap.Count;
                idx = this.PutGet(buf, idx, ref sz, bWrite);
                foreach (KeyValuePair<String, string> p in amap)
                {
                    string k = p.Key;
                    string v = p.Value;
                    idx = this.PutGet(buf, idx, ref k, bWrite);
                    idx = this.PutGet(buf, idx, ref v, bWrite);
                }
            }
            else
            {
                int sz = 0;
                idx = this.PutGet(buf, idx, ref sz, bWrite);
                CheckLength(buf, idx, sz, 4);
                String k = "";
                string v = "";
                for (int i = 0; i < sz; i++)
                {
                    idx = this.PutGet(buf, idx, ref k, bWrite);
                    idx = this.PutGet(buf, idx, ref v, bWrite);
                    amap.AddOrUpdate(k, v, (key, val) => v);
                }
            }
            return idx;
        }
        /// <summary>
        /// Unlike the scalar overloads, nested values are written through Put and read through Get,
        /// so the recursion passes through these two methods.
        /// </summary>
        private int PutGet(byte[] buf, int idx, ref ConcurrentDictionary<String, PVector> amap, bool bWrite)
        {
            if (bWrite)
            {
                int sz = amap.Count;
                idx = this.PutGet(buf, idx, ref sz, bWrite);
                foreach (KeyValuePair<String, PVector> p in amap)
                {
                    string k = p.Key;
                    PVector v = p.Value;
                    idx = this.PutGet(buf, idx, ref k, bWrite);
                    // Put writes the child's five maps inline, with no length prefix for the child
                    // as a whole.
                    idx = this.Put(buf, idx, v);
                }
            }
            else
            {
                int sz = 0;
                idx = this.PutGet(buf, idx, ref sz, bWrite);
                CheckLength(buf, idx, sz, 4);
                String k = "";
                for (int i = 0; i < sz; i++)
                {
                    idx = this.PutGet(buf, idx, ref k, bWrite);
                    // Get advances idx through the ref parameter, since it returns the new vector
                    // rather than the index.
                    PVector v = this.Get(buf, ref idx);
                    amap.AddOrUpdate(k, v, (key, val) => v);
                }

            }
            return idx;
        }

        /// <summary>
        /// This is the write half of the format; its map order must match Get and
        /// DeserializeFromBYTEarray.
        /// </summary>
        private int Put(byte[] buf, int idx, PVector v)
        {
            idx = this.PutGet(buf, idx, ref v.mapDouble, true);
            idx = this.PutGet(buf, idx, ref v.mapLong, true);
            idx = this.PutGet(buf, idx, ref v.mapBool, true);
            idx = this.PutGet(buf, idx, ref v.mapString, true);
            idx = this.PutGet(buf, idx, ref v.mapPV, true);
            return idx;
        }

        /// <summary>
        /// This reads one vector from idx into a fresh instance, so unlike DeserializeFromBYTEarray
        /// it never merges with existing data.
        /// </summary>
        private PVector Get(byte[] buf, ref int idx)
        {
            // Deep nesting in the buffer recurses once per level; this throws
            // InsufficientExecutionStackException before the stack would run out.
            RuntimeHelpers.EnsureSufficientExecutionStack();
            PVector v = new PVector();
            idx = this.PutGet(buf, idx, ref v.mapDouble, false);
            idx = this.PutGet(buf, idx, ref v.mapLong, false);
            idx = this.PutGet(buf, idx, ref v.mapBool, false);
            idx = this.PutGet(buf, idx, ref v.mapString, false);
            idx = this.PutGet(buf, idx, ref v.mapPV, false);
            return v;
        }
        
        /// <summary>
        /// The four value-map comparisons first require identical key sets, then compare each value
        /// using its own type's != operator.
        /// </summary>
        private static bool IsEqualByValues(ConcurrentDictionary<String, bool> m1, ConcurrentDictionary<String, bool> m2)
        {
            if(HasSameKeys(m1,m2)==false)
            {
                return false;
            }

            foreach(KeyValuePair<String, bool> p in m1)
            {
                // HasSameKeys has already shown that m2 holds every key of m1, so this index
                // cannot miss.
                if(p.Value != m2[p.Key])
                {
                    return false;
                }
            }

            return true;
        }
        private static bool IsEqualByValues(ConcurrentDictionary<String, double> m1, ConcurrentDictionary<String, double> m2)
        {
            if (HasSameKeys(m1, m2) == false)
            {
                return false;
            }

            foreach (KeyValuePair<String, double> p in m1)
            {
                // With !=, a NaN value is never equal to anything, so a vector holding NaN does
                // not compare equal even to its own clone.
                if (p.Value != m2[p.Key])
                {
                    return false;
                }
            }

            return true;
        }
        private static bool IsEqualByValues(ConcurrentDictionary<String, string> m1, ConcurrentDictionary<String, string> m2)
        {
            if (HasSameKeys(m1, m2) == false)
            {
                return false;
            }

            foreach (KeyValuePair<String, string> p in m1)
            {
                if (p.Value != m2[p.Key])
                {
                    return false;
                }
            }

            return true;
        }
        private static bool IsEqualByValues(ConcurrentDictionary<String, long> m1, ConcurrentDictionary<String, long> m2)
        {
            if (HasSameKeys(m1, m2) == false)
            {
                return false;
            }

            foreach (KeyValuePair<String, long> p in m1)
            {
                if (p.Value != m2[p.Key])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The key counts must match, then every key is tallied across both maps and must reach
        /// exactly 2. For example, m1 {a,b} and m2 {a,c} give a=2, b=1, c=1, so the result is
        /// false.
        /// </summary>
        private static bool HasSameKeys<TKey, TValue>(ConcurrentDictionary<TKey, TValue> m1, ConcurrentDictionary<TKey, TValue> m2)
        {
            Dictionary<TKey, int> hshCtr = new Dictionary<TKey, int>();

            // Each dictionary holds unique keys, so equal counts plus a tally of 2 for every key
            // means the two key sets are the same.
            if(m1.Keys.Count != m2.Keys.Count)
            {
                return false;
            }

            foreach(TKey k in m1.Keys)
            {
                hshCtr.Add(k, 1);
            }
            foreach (TKey k in m2.Keys)
            {
                if (hshCtr.ContainsKey(k))
                {
                    hshCtr[k]++;
                }
                else
                {
                    hshCtr.Add(k, 1);
                }
            }
            // A tally of 1 marks a key found in only one map.
            foreach (KeyValuePair<TKey, int> p in hshCtr)
            {
                if (p.Value != 2)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// This uses the same key tally as HasSameKeys, and also compares each shared child by
        /// recursing into IsEqualByValues.
        /// </summary>
        private static bool IsEqualByValuesPVectorMap(ConcurrentDictionary<String, PVector> m1, ConcurrentDictionary<String, PVector> m2)
        {
            Dictionary<string, int> hshCtr = new Dictionary<string, int>();

            if (m1.Keys.Count != m2.Keys.Count)
            {
                return false;
            }

            foreach (string k in m1.Keys)
            {
                hshCtr.Add(k, 1);
            }
            foreach (string k in m2.Keys)
            {
                if (hshCtr.ContainsKey(k))
                {
                    hshCtr[k]++;
                }
                else
                {
                    hshCtr.Add(k, 1);
                }
            }
            foreach (KeyValuePair<String, int> p in hshCtr)
            {
                // Checking the tally before indexing keeps m1 or m2 from being indexed with a key
                // it lacks.
                if (p.Value != 2)
                {
                    return false;
                }
                // The comparison recurses, so two trees are equal only if every level matches by
                // values.
                if(!m1[p.Key].IsEqualByValues(m2[p.Key]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Maps are compared in the order bool, long, double, string, then nested, stopping at the
        /// first difference. Identity is not compared, so a clone is equal to its source.
        /// </summary>
        public bool IsEqualByValues(PVector p)
        {
            if (!IsEqualByValues(this.mapBool, p.mapBool))
            {
                return false;
            }
            if (!IsEqualByValues(this.mapLong, p.mapLong))
            {
                return false;
            }
            if (!IsEqualByValues(this.mapDouble, p.mapDouble))
            {
                return false;
            }
            if (!IsEqualByValues(this.mapString, p.mapString))
            {
                return false;
            }

            return IsEqualByValuesPVectorMap(this.mapPV, p.mapPV);
        }
    }

    /// <summary>
    /// This holds the fixed byte widths used by the generic SizeOf; they must match what the
    /// matching PutGet overloads write.
    /// </summary>
    public class SizeOf2
    {
        public SizeOf2() { }
        /// <summary>
        /// The dictionary is static and shared by every PVector, and it has no entries for string
        /// or PVector, whose sizes vary.
        /// </summary>
        public static Dictionary<Type, int> TypeSizes = new Dictionary<Type, int>()
        {
            {typeof(long), 8},
            {typeof(bool), 1},
            {typeof(double), 8}
        };

    }
    /// <summary>
    /// These helpers parse space-separated key=value text into double entries.
    /// </summary>
    public class PVectorUtils
    {
        public static PVector CreatePVectorOfDoublesFromString(String s)
        {
            return AddDoubles(new PVector(), s);
        }

        /// <summary>
        /// The given vector is changed in place and returned, so calls can be chained; existing
        /// doubles with the same key are overwritten.
        /// </summary>
        public static PVector AddDoubles(PVector p, string s)
        {
            // Splitting on single spaces leaves empty tokens between repeated spaces, and the
            // length check below skips them.
            String[] arr = s.Split(' ');
            foreach(String si in arr)
            {
                String[] kv = si.Split('=');
                // Only tokens with exactly one "=" are used; for "x=1.5 y=2 bad z=1=2", x and y
                // are set, while bad and z=1=2 are skipped.
                if(kv.Length == 2)
                {
                    String key = kv[0];
                    // The invariant culture means "." is always the decimal point; a token such as
                    // "x=abc" throws FormatException and stops the parse part way, leaving earlier
                    // keys set.
                    double val = Convert.ToDouble(kv[1], CultureInfo.InvariantCulture);
                    p.SetDouble(key, val);
                }
            }
            return p;
        }
    }
}
