using System;

/// <summary>
/// Lists the monitors DisplayDevInformation finds, with the model name and serial from their EDID
/// </summary>
static class Example
{
    static void Main()
    {
        var info = new DisplayDevInformation.DisplayDevInformation();
        foreach (var monitor in info.AllMonitors)
            Console.WriteLine($"{monitor.Device_Name}  {monitor.Hardware_ID}  {monitor.Monitor_Model_Name}  {monitor.Monitor_SerialNr}");
    }
}
