/*
 * Stores TimeSpan as its tick count through the generic writer and reader, and for object text as
 * a string in the invariant "c" format that is handed on to the serializer's string handling.
 */
using System;
using System.Globalization;
using System.Reflection;
using Halfling.ObjectText;
using Halfling.Serialization.Base;
using Halfling.Serialization.Generic;
using Halfling.Serialization.ObjectText;

namespace Halfling.Serialization.DefaultSerializers
{
    [DefaultSerializer]
    public class TimeSpanSerializer :
        IGenericSerializer,
        IGenericDeserializer,
        IObjectTextSerializer,
        IObjectTextDeserializer
    {
        public bool CanWrite(Type type)
        {
            return type == typeof(TimeSpan);
        }

        public void Write(GenericSerialWriter writer, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            var timeSpan = (TimeSpan)obj;
            // Ticks count 100-nanosecond units, so one second is written as the long 10000000 and
            // rebuilt exactly by the TimeSpan(long) constructor in Read.
            writer.Write((object)timeSpan.Ticks, WriteFlags.None, null, member);
        }

        public void Write(ObjectTextSerializer s, IOTNode dest, object obj, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            var timeSpan = (TimeSpan)obj;
            // The "c" format gives, for example, "1.02:03:04" for 1 day, 2 hours, 3 minutes and 4
            // seconds, which TimeSpan.Parse below reads back; malformed text makes Parse throw a
            // FormatException.
            var str = timeSpan.ToString("c", CultureInfo.InvariantCulture);
            s.Write(dest, (object)str, WriteFlags.None, null, member);
        }

        public bool CanRead(Type type)
        {
            return type == typeof(TimeSpan);
        }

        public object Read(GenericSerialReader reader, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            return new TimeSpan(reader.Read<long>(ReadFlags.None, null, member));
        }

        public object Read(ObjectTextSerializer s, IOTNode source, Type type, ProgressTracker? progressTracker, MemberInfo? member)
        {
            var str = s.Read<string>(source, ReadFlags.None, null, member);
            return TimeSpan.Parse(str, CultureInfo.InvariantCulture);
        }
    }
}
