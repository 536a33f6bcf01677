/*
 * Starts the Avalonia desktop app with App on the detected platform.
 */
using System;
using Avalonia;

namespace RedDiamondBankWin;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
        => AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
}
