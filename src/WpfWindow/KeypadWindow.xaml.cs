/*
 * An on-screen numeric keypad that builds a string in Result from button presses and raises
 * PropertyChanged so the bound display refreshes. Each button's CommandParameter selects the
 * action: OK and RETURN close and keep the text, CANCEL clears and then closes, X clears, and BACK
 * drops the last character. Any other button appends its Content, subject to limits on the decimal
 * separator, decimal places and length. The separator key shows the current culture's decimal
 * separator.
 */
namespace Brarovo.Front.Api.CcvPaymentPlugin.WpfWindow
{
    #region using

    using System;
    using System.ComponentModel;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;

    #endregion
    public partial class KeypadWindow : INotifyPropertyChanged
    {
        private readonly int maxLength;

        private bool ownerTextExist;

        /// <summary>
        /// The maxLength argument caps the total characters, separator included. The disableComma
        /// flag only hides the separator button, and setting DataContext to the window lets the
        /// XAML bind to Result.
        /// </summary>
        internal KeypadWindow(string text = "", bool disableComma = false, int _maxLength = 9)
        {
            this.InitializeComponent();
            this.maxLength = _maxLength;
            if (disableComma) DotComma.Visibility = Visibility.Hidden;
            this.Result = string.Empty;
            this.DotComma.Content = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            this.lblDescription.Content = text;
            this.DataContext = this;
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            switch (button.CommandParameter.ToString())
            {
                case "OK":
                    Close();
                    break;
                case "CANCEL":
                    this.Result = string.Empty;
                    Close();
                    break;
                case "X":
                    this.Result = string.Empty;
                    break;
                case "RETURN":
                    Close();
                    break;
                case "BACK":
                    if (this.Result.Length > 0) this.Result = Result.Remove(Result.Length - 1);
                    break;
                default:
                    // When this flag is set, the next character key replaces the existing text
                    // instead of appending to it, and the flag is cleared.
                    if (this.ownerTextExist)
                    {
                        this.Result = string.Empty;
                        this.ownerTextExist = false;
                    }

                    // A key is rejected in three cases: it is the separator and Result already has
                    // one; Result already has two digits after the separator; or the length has
                    // reached maxLength. For example, with "." as the separator, "12.3" plus "4"
                    // gives "12.34", but then "5" is rejected because ".34" is longer than 2.
                    if (!(
                            button.Content.ToString().Equals(DotComma.Content.ToString())
                            && this.Result.ToCharArray().Count(c => c == this.DotComma.Content.ToString()[0]) > 0))
                        if (!(this.Result.Contains(this.DotComma.Content.ToString())
                              && this.Result.Substring(
                                  Result.IndexOf(this.DotComma.Content.ToString()),
                                  Result.Length - Result.IndexOf(this.DotComma.Content.ToString())).Length > 2))
                            if (this.Result.Length < this.maxLength) this.Result += button.Content.ToString();
                    break;
            }
        }

        #region Properties

        private string _result;

        public string Result
        {
            get { return this._result; }
            // The setter is private, so only button_Click changes Result. Every assignment raises
            // PropertyChanged, even when the value does not change.
            private set
            {
                this._result = value;
                this.OnPropertyChanged("Result");
            }
        }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string info)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(info));
        }
    }
}
