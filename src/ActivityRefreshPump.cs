using System.Windows.Forms;
namespace CylaVel;
/// Coalesces refresh requests into a single UI timer tick. A failed refresh keeps
/// the state dirty and backs off before trying again.
internal sealed class ActivityRefreshPump : IDisposable
{
    private readonly Action<Action> _post;
    private readonly Func<bool> _refresh;
    private readonly System.Windows.Forms.Timer _timer;
    private readonly int _interval;
    private int _failures, _scheduled, _dirty, _disposed;
    public ActivityRefreshPump(Action<Action> post,Action refresh,int interval=180)
        : this(post,()=>{refresh();return true;},interval){}
    public ActivityRefreshPump(Action<Action> post,Func<bool> refresh,int interval=180)
    { _post=post;_refresh=refresh;_timer=new System.Windows.Forms.Timer{Interval=interval};_interval=interval;
        _timer.Tick+=(_,_)=>Refresh();}
    /// <summary>
    /// Only the first request while none is scheduled posts a timer start; later requests just mark
    /// the state dirty. If posting fails with InvalidOperationException the scheduled flag is
    /// cleared so a later request can try again.
    /// </summary>
    public void Request()
    {
        if(Volatile.Read(ref _disposed)!=0) return;
        Interlocked.Exchange(ref _dirty,1);
        if(Interlocked.CompareExchange(ref _scheduled,1,0)!=0) return;
        try{_post(()=>{if(Volatile.Read(ref _disposed)==0)_timer.Start();});}
        catch(InvalidOperationException){Interlocked.Exchange(ref _scheduled,0);}
    }
    /// <summary>
    /// Dirty is cleared before the refresh runs, so requests arriving during it are kept and cause
    /// another pass.
    /// </summary>
    private void Refresh()
    {
        _timer.Stop();if(Volatile.Read(ref _disposed)!=0)return;
        Interlocked.Exchange(ref _dirty,0);
        try
        {
            // A refresh that throws counts as a failed one, so it is retried after the back-off.
            bool refreshed;try{refreshed=_refresh();}catch(Exception){refreshed=false;}
            if(refreshed) {_failures=0;_timer.Interval=_interval;}
            else {_failures=Math.Min(4,_failures+1);_timer.Interval=(int)Math.Min(2000L,(long)_interval*(1<<_failures));
                Interlocked.Exchange(ref _dirty,1);}
        }finally
        {
            // Scheduled is released before re-requesting, otherwise the CompareExchange in Request
            // would see it set and drop the retry.
            Interlocked.Exchange(ref _scheduled,0);
            if(Volatile.Read(ref _dirty)!=0) Request();
        }
    }
    public void Dispose(){if(Interlocked.Exchange(ref _disposed,1)!=0)return;_timer.Stop();_timer.Dispose();}
}
