/*
 * Runs the cache's expiry sweep on a timer while the host is running: StartAsync fires
 * CheckExpired at once and then every minute, StopAsync halts further callbacks, and Dispose
 * releases the timer.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace obsaLin.ITSMPortal.Helpers.SDK
{
    public class EmgExpirationCheckService: IHostedService, IDisposable
    {
        private Timer _timer;
        private readonly IEmgCache _emgCache;

        public EmgExpirationCheckService(IEmgCache emgCache)
        {
            _emgCache = emgCache;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // With a one-minute period an idle entry can outlive its sliding interval by up to
            // about a minute.
            _timer = new Timer(TimerCallback, null, TimeSpan.Zero, TimeSpan.FromMinutes(1));
            return Task.CompletedTask;
        }

        private void TimerCallback(object state)
        {
            _emgCache.CheckExpired();
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _timer?.Change(Timeout.Infinite, 0);
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _timer?.Dispose();
        }
    }
}
