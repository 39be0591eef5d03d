/*
 * Raises OnShow for each toast, then starts or restarts a single 5000 ms one-shot timer; when the
 * timer fires, OnHide is raised. Because the timer restarts on each toast, the hide comes 5
 * seconds after the latest one.
 */
using System;
using System.Timers;
using Timer = System.Timers.Timer;

namespace AlreLio.Services
{
    public class ToastService : IDisposable
    {
        public event Action<string, ToastLevel> OnShow;
        public event Action OnHide;
        private Timer countdown;

        public void ShowToast(string message, ToastLevel level)
        {
            OnShow?.Invoke(message, level);

            StartCountdown();
        }

        private void StartCountdown()
        {
            // Creates the timer on first use only.
            SetCountdown();

            if (countdown.Enabled)
            {
                // Stopping and starting again resets the full 5000 ms interval.
                countdown.Stop();
                countdown.Start();
            }
            else
            {
                countdown.Start();
            }
        }

        private void SetCountdown()
        {
            if (countdown != null)
            {
                return;
            }

            countdown = new Timer(5000);
            countdown.Elapsed += HideToast;
            // The timer fires once per start instead of repeating.
            countdown.AutoReset = false;
        }

        private void HideToast(object source, ElapsedEventArgs args)
        {
            // Runs from the timer's Elapsed event, which is raised on a thread-pool thread.
            OnHide?.Invoke();
        }

        public void Dispose()
        {
            countdown?.Dispose();
        }
    }
}
