/*
 * Entry point: with the "--check-updates" argument it runs a check on a Library over the default
 * store without opening any window, and exits with 0 or 1; otherwise it starts the Avalonia
 * desktop app.
 */
using System;
using System.Linq;
using System.Threading;
using Avalonia;
using SkillShelf.Core;

namespace SkillShelf.Desktop;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Contains("--check-updates"))
        {
            try
            {
                // Blocks until the async check finishes; any exception prints its message to
                // standard error and gives exit code 1.
                new Library(new Store(Paths.Default), null).Check(CancellationToken.None).GetAwaiter().GetResult();
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        return 0;
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
