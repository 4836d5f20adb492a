/*
 * Entry point: "--self-test" or "--ui-check" runs a check without a window and returns its exit
 * code; otherwise a WPF window runs Launcher.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace SecondSight;

/// <summary>
/// Setting Handled keeps the application running after the error message box.
/// </summary>
public static class Program { [STAThread] public static int Main(string[] args) { if(args.Contains("--self-test"))return SelfTest.Run(); if(args.Contains("--ui-check"))return Launcher.CheckPages(); var app=new Application();app.DispatcherUnhandledException+=(_,e)=>{MessageBox.Show(e.Exception.Message,"Second Sight");e.Handled=true;}; return app.Run(new Launcher()); } }
