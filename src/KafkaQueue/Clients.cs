/*
 * Handles one Kafka message by treating its key as the document type and its value as the JSON
 * body, then logs either the result values or the failure.
 */
using System;
using System.Diagnostics;
using System.Text;
using FiscalPrint.Logger;
using FiscalPrint.Wrappers;
using LocalPrinting.Clients;
using Newtonsoft.Json;

namespace KafkaQueue.Clients
{
    public class KafkaListener : ApiListener
    {
        public void OnMessage(string key, string value)
        {
            try
            {
                // The string value is encoded to UTF-8 because GetWrapper takes bytes and decodes
                // them itself.
                ISenderWrapper sender = ProcessDocument(GetWrapper(key, Encoding.UTF8.GetBytes(value)));
                LoggerManager.GetInstance().WriteEntry(JsonConvert.SerializeObject(sender.GetValues()), EventLogEntryType.Information);
            }
            catch (Exception e)
            {
                // Every exception from parsing, printing or saving is caught here, so a bad
                // message does not end the consume loop that calls this method.
                LoggerManager.GetInstance().WriteEntry("Print Error: " + e.ToString(), EventLogEntryType.Error);
            }
        }
    }
}
