/*
 * Sets up startup for the WPF desktop app and defines row types for its lists. Startup installs a
 * handler for unhandled UI-thread exceptions and shows a borderless splash window. After two
 * seconds it opens the main window in the splash's place. CikkSor turns an analysed Cikk and its
 * error and warning lists into display properties. KatElem holds one category checkbox.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Synevo.Core;

namespace Synevo.Desktop;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // The handler logs through the main window when one exists and keeps the app running.
        // During the splash, Current.MainWindow is still the splash window, so the cast gives null
        // and only the message box appears.
        DispatcherUnhandledException += (_, a) =>
        {
            (Current.MainWindow as MainWindow)?.Ir("VÁRATLAN HIBA: " + a.Exception);
            MessageBox.Show("Váratlan hiba történt. A Napló gombbal megnyitható fájlt küldd el.\n\n" +
                a.Exception.Message, "MD2HTML generátor");
            // Without this, the exception would still end the application after the message box.
            a.Handled = true;
        };
        base.OnStartup(e);
        // Rövid betöltő-képernyő a főablak előtt.
        var tolto = new Window
        {
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ShowInTaskbar = false, Topmost = true, Background = Brushes.White,
            BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1),
            Content = new StackPanel { Margin = new Thickness(48, 32, 48, 32),
                Children =
                {
                    new TextBlock { Text = "MD2HTML generátor", FontSize = 24, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center },
                    new TextBlock { Text = "Készítette: Minta Péter 2026 (minta.peter@mail.example)", Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Center }
                }
            }
        };
        tolto.Show();
        var ora = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        ora.Tick += (_, _) =>
        {
            // The timer is stopped first, so the main window is created only once.
            ora.Stop();
            // Reassigning MainWindow before closing the splash means a window stays open, so the
            // default OnLastWindowClose shutdown does not fire.
            MainWindow = new MainWindow();
            MainWindow.Show();
            tolto.Close();
        };
        ora.Start();
    }
    [STAThread]
    public static void Main()
    {
        new App().Run();
    }
}

/// <summary>Egy cikk-sor a listán: az elemzés eredménye.</summary>
public sealed record CikkSor(Cikk Cikk, List<Hiba> Hibak, List<Hiba> Figyelm)
{
    public bool Hibas => Hibak.Count > 0;
    /// <summary>
    /// Warnings count only when there are no errors.
    /// </summary>
    public bool VanFigyelm => !Hibas && Figyelm.Count > 0;
    public bool Piszkozat => Cikk.Piszkozat;
    /// <summary>
    /// Errors take precedence: two errors and three warnings gives "Hiba (2)".
    /// </summary>
    public string Allapot => Hibas ? $"Hiba ({Hibak.Count})" : VanFigyelm ? $"Figyelem ({Figyelm.Count})" : "Rendben";
    /// <summary>
    /// Falls back to the slug when the title is blank.
    /// </summary>
    public string Cim => string.IsNullOrWhiteSpace(Cikk.Cim) ? Cikk.Slug : Cikk.Cim;
    public DateTime? Datum => Cikk.Datum;
    public string Kategoriak => string.Join(", ", Cikk.Kategoriak);
    public string Cimkek => string.Join(", ", Cikk.Cimkek);
    public int Kepek => Cikk.Kepek.Count;
    public string Sablon => Cikk.Sablon ?? "alap";
    public bool Kiemelt => Cikk.Kiemelt;
}

/// <summary>Egy pipa a kategória-szűrőben.</summary>
public sealed class KatElem
{
    public KatElem(string nev, string felirat, bool bejelolt) { Nev = nev; Felirat = felirat; Bejelolt = bejelolt; }
    public string Nev { get; }
    public string Felirat { get; }
    /// <summary>
    /// Only the checked state is mutable; the name and label stay fixed.
    /// </summary>
    public bool Bejelolt { get; set; }
}
