// Stand-in for the Brarovo front's API: the data that the front hands to a plugin.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Payments;

namespace Brarovo.Front.Api.Data.Common
{
    public interface ICurrency
    {
        NumberFormatInfo FormatInfo { get; }
    }
}

namespace Brarovo.Front.Api.Data.Organization
{
    public interface IPointOfSale
    {
    }

    public interface IRestaurant
    {
        ICurrency Currency { get; }
    }
}

namespace Brarovo.Front.Api.Data.Security
{
    public interface IUser
    {
    }

    public interface ICredentials
    {
    }
}

namespace Brarovo.Front.Api.Data.Orders
{
    public interface IOrder
    {
        Guid Id { get; }

        int Number { get; }

        decimal ResultSum { get; }

        IReadOnlyList<IPaymentItem> Payments { get; }
    }
}

namespace Brarovo.Front.Api.Data.Payments
{
    public enum PaymentTypeKind
    {
        Cash,
        Card,
        External
    }

    public interface IPaymentType
    {
        Guid Id { get; }

        string Name { get; }

        PaymentTypeKind Kind { get; }
    }

    public interface IPaymentItem
    {
        Guid Id { get; }

        decimal Sum { get; }
    }

    public interface IDonationType
    {
        Guid Id { get; }

        string Name { get; }

        IReadOnlyList<IPaymentType> PaymentTypes { get; }
    }

    public interface IPaymentItemAdditionalData
    {
    }

    public class ExternalPaymentItemAdditionalData : IPaymentItemAdditionalData
    {
        public string CustomData { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.Print
{
    public interface IPrinterRef
    {
    }

    public class Document
    {
        public XElement Markup { get; set; }
    }
}

namespace Brarovo.Front.Api.Data.View
{
    public enum InputDialogTypes
    {
        Text,
        Number
    }

    public interface IInputDialogResult
    {
    }

    public class NumberInputDialogResult : IInputDialogResult
    {
        public NumberInputDialogResult(int number)
        {
            Number = number;
        }

        public int Number { get; }
    }
}
