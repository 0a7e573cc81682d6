/*
 * Checks that the pool hands back one shared array per length, and that an array left without
 * Alloc through eight Expire calls is zeroed and dropped.
 */
using Xunit;

public class TemporalArrayPoolTests
{
    [Fact]
    public void AllocSharesOneArrayPerLength()
    {
        var pool = new TemporalArrayPool<int>();
        var array = pool.Alloc(4);

        Assert.Same(array, pool.Alloc(4));
        Assert.NotSame(array, pool.Alloc(5));
        Assert.Equal(5, pool.Alloc(5).Length);
    }

    [Fact]
    public void ArrayIsClearedAndDroppedAfterEightExpiresWithoutAlloc()
    {
        var pool = new TemporalArrayPool<int>();
        var array = pool.Alloc(3);
        array[0] = 7;
        for (var i = 0; i < 7; ++i)
            pool.Expire();
        // This Alloc restarts the count, so the next seven Expire calls leave the value untouched.
        Assert.Same(array, pool.Alloc(3));

        for (var i = 0; i < 7; ++i)
            pool.Expire();
        Assert.Equal(7, array[0]);

        pool.Expire();
        // The eighth Expire zeroes the array and releases it, so the next Alloc makes a new one.
        Assert.Equal(0, array[0]);
        Assert.NotSame(array, pool.Alloc(3));
    }

    [Fact]
    public void AllocWithInitialArrayCopiesTheSlice()
    {
        var pool = new TemporalArrayPool<int>();

        Assert.Equal(new[] { 2, 3 }, pool.AllocWithInitialArray(new[] { 1, 2, 3, 4 }, 1, 2));
    }
}
