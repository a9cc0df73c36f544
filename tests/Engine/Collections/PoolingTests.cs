/*
 * Exercises the pooling and lifetime helpers: ObjectPool configured through static delegates,
 * TempArray leases returned by disposal, ReferenceCounted objects destroyed when their count
 * reaches zero, and DataStack frames that scope typed values. Each test sets up what it needs and
 * checks reuse, clearing and the errors raised on misuse.
 */
using System;
using System.Collections.Generic;
using Halfling;
using Halfling.Pooling;
using Xunit;

namespace Tests.Engine.Collections;

public class PoolingTests
{
    class Pooled
    {
        public int Uses;
        public string Payload;
    }

    class Counted : ReferenceCounted
    {
        public int Destroyed;
        /// <summary>
        /// Starts the count at 1 for the creator's own reference.
        /// </summary>
        public Counted() { _refCount = 1; }
        protected override void Destroy() => Destroyed++;
    }

    [Fact]
    public void ObjectPool_ReusesRecycledObjects_RunningInitializerAndDeinitializer()
    {
        // The pool's delegates are static per type, so these settings hold for every use of
        // ObjectPool<Pooled>.
        ObjectPool<Pooled>.Allocator = () => new Pooled();
        ObjectPool<Pooled>.Initializer = (ref Pooled p) => p.Uses++;
        ObjectPool<Pooled>.Deinitializer = p => p.Payload = null;

        var first = ObjectPool<Pooled>.Alloc();
        first.Payload = "data";
        ObjectPool<Pooled>.Recycle(first);
        var second = ObjectPool<Pooled>.Alloc();
        var third = ObjectPool<Pooled>.Alloc();

        // The recycled object comes back: the Deinitializer cleared Payload and the Initializer
        // ran twice (Uses 2), while the third Alloc finds the pool empty and gets a fresh object
        // with Uses 1.
        Assert.Same(first, second);
        Assert.Null(second.Payload);
        Assert.Equal(2, second.Uses);
        Assert.NotSame(second, third);
        Assert.Equal(1, third.Uses);
    }

    [Fact]
    public void TempArray_HandsOutRightLengths_AndClearsReferencesOnReturn()
    {
        string[] exact;
        using (TempArray<string>.AllocExact(3, out exact))
        {
            Assert.Equal(3, exact.Length);
            exact[0] = "held";
        }
        using (var again = TempArray<string>.AllocExact(3))
        {
            // The same exact length hands back the returned array, with its references cleared.
            Assert.Same(exact, again.Array);
            Assert.Null(again.Array[0]);
        }

        using (TempArray<int>.AllocMin(100, out var atLeast))
            Assert.True(atLeast.Length >= 100);

        var copy = TempArray<int>.AllocExact(new[] { 1, 2, 3 });
        Assert.Equal(new[] { 1, 2, 3 }, copy.Array);
        copy.Dispose();
        // After Dispose the lease no longer gives out its array.
        Assert.Throws<ObjectDisposedException>(() => copy.Array);
    }

    [Fact]
    public void ReferenceCounted_DestroysOnLastRelease_AndRejectsAnExtraRelease()
    {
        var obj = new Counted();
        using (obj.Retain())
        {
            // Retain raised the count to 2, so this Release leaves 1; leaving the using releases
            // the last one and calls Destroy once.
            obj.Release();
            Assert.Equal(0, obj.Destroyed);
        }
        Assert.Equal(1, obj.Destroyed);
        // A Release past zero throws rather than destroying again.
        Assert.Throws<InvalidOperationException>(() => obj.Release());
    }

    [Fact]
    public void DataStack_InnerFramesHideOuterOnes_UntilPopped()
    {
        Assert.False(DataStack.TryGetValue<string>(out _));
        using (DataStack.PushStackFrame("outer"))
        {
            DataStack.Set(42);
            using (DataStack.PushStackFrame())
            {
                DataStack.Set("inner");
                Assert.Equal("inner", DataStack.Get<string>());
                Assert.Equal(42, DataStack.Get<int>());
                // A value is found by a base type too.
                Assert.Equal("inner", DataStack.Get<object>());
            }
            // The inner frame is gone, so the string set in the outer frame by
            // PushStackFrame("outer") shows again.
            Assert.Equal("outer", DataStack.Get<string>());
        }
        // With the outer frame popped as well, no string is found.
        Assert.Throws<KeyNotFoundException>(() => DataStack.Get<string>());
    }
}
