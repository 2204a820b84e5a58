/*
 * Models printable documents. A receiver parsed from a request prints itself on a FiscalPrinter
 * and returns a sender whose GetValues dictionary becomes the response. InvoiceReceiver turns its
 * items into text lines, sums quantity times price, and reports the number the printer returns
 * along with that total. ErrorSender returns only an error message.
 */
using System;
using System.Collections.Generic;

namespace FiscalPrint.Wrappers
{
    public interface IReceiverWrapper
    {
        ISenderWrapper Print(FiscalPrinter printer);
    }

    public interface ISenderWrapper
    {
        Dictionary<string, object> GetValues();
    }

    public class ErrorSender : ISenderWrapper
    {
        private string error;

        public void SetError(string error)
        {
            this.error = error;
        }

        public Dictionary<string, object> GetValues()
        {
            return new Dictionary<string, object> { { "error", error } };
        }
    }

    public class InvoiceItem
    {
        public string description;
        public decimal quantity;
        public decimal price;
    }

    public class InvoiceReceiver : IReceiverWrapper
    {
        public string customer;
        public List<InvoiceItem> items;

        public ISenderWrapper Print(FiscalPrinter printer)
        {
            // A null or empty item list throws before the printer is touched, so nothing is
            // printed.
            if (items == null || items.Count == 0)
                throw new Exception("An invoice needs at least one item");

            List<string> lines = new List<string>();
            // A null customer prints as "INVOICE " because string concatenation treats null as
            // empty.
            lines.Add("INVOICE " + customer);
            decimal total = 0;
            foreach (InvoiceItem item in items)
            {
                lines.Add(item.description + " " + item.quantity + " x " + item.price);
                // Example: 2 x 1.5 plus 1 x 3 gives a total of 6.0. The decimal keeps the
                // one-digit scale of 1.5.
                total += item.quantity * item.price;
            }
            lines.Add("TOTAL " + total);

            InvoiceSender sender = new InvoiceSender();
            // The printer writes all lines plus its own fiscal line and returns that line's
            // number.
            sender.number = printer.Print(lines);
            sender.total = total;
            return sender;
        }
    }

    public class InvoiceSender : ISenderWrapper
    {
        public int number;
        public decimal total;

        public Dictionary<string, object> GetValues()
        {
            // The decimal total serializes with its scale, as in "total":6.0.
            return new Dictionary<string, object> { { "number", number }, { "total", total } };
        }
    }
}
