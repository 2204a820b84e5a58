// Stand-in for the fiscal printer device: its paper is the text file that the port names.
using System.Collections.Generic;
using System.IO;
using System.Linq;

public class FiscalPrinter
{
    private const string FiscalNumber = "FISCAL NO ";
    private readonly string port;

    public FiscalPrinter(string port)
    {
        this.port = port;
    }

    public int Print(List<string> lines)
    {
        int number = 1;
        if (File.Exists(port))
            number += File.ReadLines(port).Count(line => line.StartsWith(FiscalNumber));
        File.AppendAllLines(port, lines.Concat(new string[] { FiscalNumber + number }));
        return number;
    }
}
