/*
 * Carries extra options for a transaction: silent payment, card number and type, tip and amount to
 * pay, and a Choice that the constructor starts at -1 rather than 0.
 */
namespace Brarovo.Front.Api.CcvPaymentPlugin
{
    /// <summary>
    /// Данные интеграции для транзакций
    /// </summary>
    public sealed class PaymentAdditionalData
    {
        public bool SilentPay { get; set; }

        public string CardNumber { get; set; }

        public string CardType { get; set; }

        public decimal TipAmount { get; set; }

        public decimal ToPay { get; set; }

        public int Choice { get; set;}

        public PaymentAdditionalData()
        {
            this.Choice = -1;
        }
    }
}
