/*
 * The host's part, and no more: creates the driver, applies the configuration given on the command
 * line as Item=Value arguments, prints what the driver hands back, and disposes it at the end of
 * standard input.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Wildcard.ModbusRead;

public static class Program
{
    public static void Main(string[] arguments)
    {
        var args = new DriverControllerCreationArgs();
        var resources = new DriverImplementationResources();
        var driver = new Extension(args, resources);

        driver.DefinitionChanged += () => Console.WriteLine("events: " + string.Join(", ", args.Definition.Events));
        driver.EventRaised += id => Console.WriteLine("event raised: " + id + " " + args.Definition.Events[id]);
        driver.PropertyChanged += (id, value) => Console.WriteLine("value: " + id + " = " + value);

        var values = new Dictionary<string, DriverEntityValue?>();
        foreach (string argument in arguments)
        {
            int split = argument.IndexOf('=');
            values[argument.Substring(0, split)] = new DriverEntityValue(argument.Substring(split + 1));
        }

        var errors = driver.ConfigurationController.ApplyConfigurationItemValues(DataDrivenConfigurationController.ApplyConfigurationAction.ApplyInTransition, "ConfigurationStep", values);
        Console.WriteLine("configuration errors: " + (errors == null ? "none" : string.Join(", ", errors)));

        while (Console.ReadLine() != null)
        {
        }
        driver.Dispose();
    }
}
