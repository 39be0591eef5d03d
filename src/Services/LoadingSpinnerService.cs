/*
 * Holds a shared show-or-hide flag for the loading spinner and raises DisplayChanged with the new
 * value whenever Show, Hide or ChangeDisplay sets it.
 */
using System;

namespace AlreLio.Services
{
    public class LoadingSpinnerService
    {
        public bool Display { get; set; }

        public event EventHandler<bool> DisplayChanged;

        #region Set Methods

        public void ChangeDisplay(bool show)
        {
            // The flag is set before the event fires, so handlers that read Display see the new
            // value.
            Display = show;

            OnChange();
        }

        #endregion
        #region Notify

        void OnChange() => DisplayChanged?.Invoke(this, Display);

        #endregion

        #region Public Methods

        public void Show()
        {
            this.ChangeDisplay(true);
        }

        public void Hide()
        {
            this.ChangeDisplay(false);
        }

        #endregion
    }
}
