/*
 * Hosts the main window: its static properties hand MainViewModel the page keys and image kinds it
 * reads from the string table, and a drop handler passes a dropped folder to the view model.
 */
using System.Windows;
using App.Resources;
using PriroVel.Report.App.ViewModels;

namespace PriroVel.Report.App;

public partial class MainWindow : Window
{
    // Page keys and image kinds, as MainViewModel reads them.
    public static string FormPage => StringTable.GetText35();
    public static string BrandingPage => StringTable.GetText9();
    public static string AboutPage => StringTable.GetText39();
    public static string DonatePage => StringTable.GetText40();
    public static string StatisticsPage => StringTable.GetText41();
    public static string UpdatesPage => StringTable.GetText42();
    public static string LogoKind => StringTable.GetText129();
    public static string DarkLogoKind => StringTable.GetText130();
    public static string IconKind => StringTable.GetText131();

    public MainWindow()
    {
        InitializeComponent();
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        // Only the first dropped path is passed on, and the cast expects the MainViewModel that
        // App's startup sets as DataContext.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } paths)
            ((MainViewModel)DataContext).DropFolder(paths[0]);
    }
}
