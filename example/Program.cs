// Stands in for the SCADA host that loads LormerelNET; it is not that host. Like the host, it
// creates one Lormerel, sets its properties by name and polls Message. Each line on standard
// input "Name=Value" sets a property ("\n" in a value stands for a newline), a line "Name"
// prints its value; every message is printed as it comes.
using System;
using System.Threading;
using nsLormerelNET;

var lormerel = new Lormerel();
bool bInputOpen = true;
var printer = new Thread(() =>
{
    while (bInputOpen)
    {
        PrintMessages();
        Thread.Sleep(100);
    }
});
printer.Start();

for (string sLine; (sLine = Console.ReadLine()) != null;)
{
    int iEquals = sLine.IndexOf('=');
    string sName = (iEquals < 0 ? sLine : sLine.Substring(0, iEquals)).Trim();
    var property = typeof(Lormerel).GetProperty(sName);
    if (property == null)
    {
        Console.WriteLine("no property " + sName);
        continue;
    }
    try
    {
        if (iEquals < 0)
            Console.WriteLine(sName + "=" + property.GetValue(lormerel));
        else
            property.SetValue(lormerel, Convert.ChangeType(sLine.Substring(iEquals + 1).Replace("\\n", "\n"), property.PropertyType));
    }
    catch (Exception e)
    {
        Console.WriteLine(sName + ": " + (e.InnerException ?? e).Message);
    }
}

lormerel.CitectStatus = "STOP";
bInputOpen = false;
printer.Join();
PrintMessages();

void PrintMessages()
{
    for (string sMessage; (sMessage = lormerel.Message) != "";)
        Console.WriteLine(sMessage);
}
