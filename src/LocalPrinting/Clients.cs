/*
 * Turns a document type and body into a receiver, prints it on the port named in the config, and
 * stores the request and the response as JSON in the database. SetPrinterConfigValues and
 * DatabaseManager.InitializeDatabase must run before ProcessDocument.
 */
using System;
using System.Text;
using FiscalPrint.DataBases;
using FiscalPrint.Wrappers;
using KafkaQueue.Config;
using Newtonsoft.Json;

namespace LocalPrinting.Clients
{
    /// <summary>
    /// Extends the Kafka settings, so one config.json can carry both the Kafka fields and the local
    /// printing fields.
    /// </summary>
    public class LocalPrintingConfigValues : KafkaConfigValues
    {
        public string start_mode;
        public string server_host;
        public string printer_port;
    }

    public class ApiListener
    {
        private LocalPrintingConfigValues configValues;

        public void SetPrinterConfigValues(LocalPrintingConfigValues configValues)
        {
            this.configValues = configValues;
        }

        public IReceiverWrapper GetWrapper(string type, byte[] content)
        {
            // Only "invoice" is accepted. Any other type, null included, throws with the type
            // quoted in the message.
            if (type != "invoice")
                throw new Exception("Unsupported document type \"" + type + "\"");
            return JsonConvert.DeserializeObject<InvoiceReceiver>(Encoding.UTF8.GetString(content));
        }

        public ISenderWrapper ProcessDocument(IReceiverWrapper receiverContent)
        {
            // A new FiscalPrinter is made for each document. Printing comes before saving, so a
            // failed print stores nothing.
            ISenderWrapper sender = receiverContent.Print(new FiscalPrinter(configValues.printer_port));
            DatabaseManager.GetInstance().SaveDocument(JsonConvert.SerializeObject(receiverContent), JsonConvert.SerializeObject(sender.GetValues()));
            return sender;
        }
    }
}
