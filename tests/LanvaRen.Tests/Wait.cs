namespace LanvaRen.Tests;

public static class Wait
{
    /// <summary>Waits up to six seconds for the condition, then asserts it.</summary>
    public static void Until(Func<bool> condition)
    {
        for (var i = 0; i < 60 && !condition(); i++)
            Thread.Sleep(100);
        Assert.True(condition());
    }
}
