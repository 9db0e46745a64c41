/*
 * Opens one MySQL connection to the legacy database from AppSettings on first use and hands that
 * same object to every later caller.
 */
using System;
using MySqlConnector;
using PigeonChat.Infrastructure;
using PigeonChat.Localization;
using PigeonChat.Views;

namespace PigeonChat.Utils;

public static class DbUtil
{
    private static MySqlConnection? _connection;

    public static MySqlConnection GetConnection()
    {
        if (_connection is null)
        {
            try
            {
                _connection = new MySqlConnection(AppSettings.LegacyMySqlConnectionString);
                _connection.Open();
            }
            catch (Exception)
            {
                // If the connection fails, a modal alert appears, and its confirm button shuts the
                // whole application down.
                var window = new AlertWindow(0);
                window.ConfirmationButtonClicked += (_, _) => { System.Windows.Application.Current.Shutdown(); };
                window.ShowDialog(L10n.S("Error_DatabaseConnection"));
            }
        }

        return _connection!;
    }
}
