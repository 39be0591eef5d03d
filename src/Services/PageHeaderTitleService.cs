/*
 * Holds the header title text and raises TitleChanged after each SetTitleText call, so listeners
 * read the updated TitleText.
 */
using System;

namespace AlreLio.Services
{
    public class PageHeaderTitleService
    {
        public string TitleText { get; set; } = "";

        public event EventHandler TitleChanged;

        public void SetTitleText(string titleText)
        {
            this.TitleText = titleText;

            OnChange();
        }

        #region Notify

        void OnChange() => TitleChanged?.Invoke(this, EventArgs.Empty);

        #endregion
    }
}
