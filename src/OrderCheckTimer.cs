/*
 * Holds one shared Timer: SetTimer must come before StartTimer, which passes milliseconds to
 * Change, and StopTimer disposes it.
 */
using System.Threading;

namespace Get.Front.LifePosPlugin;

public static class OrderCheckTimer
{
    private static Timer _timer;

    public static void SetTimer(Timer timer)
    {
        _timer = timer;
    }

    public static void StartTimer(int dueTime, int period)
    {
        _timer.Change(dueTime, period);
    }

    public static void StopTimer()
    {
        _timer.Dispose();
    }
}
