/*
 * Shows one LiteDB collection from the app's plates.db as a grid of strings. LoadData reads every
 * document and builds a DataTable. Its columns are either the names it is given or the first
 * document's keys. Any error is reported in a message box, and the grid stays empty.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using LiteDB;

namespace BRIREREL
{
    public partial class RawTableViewer : Window
    {
        public RawTableViewer(string collectionName, IEnumerable<string> columnsToShow = null)
        {
            InitializeComponent();
            Title = "Viewing: " + collectionName;
            LoadData(collectionName, columnsToShow);
        }

        private void LoadData(string collectionName, IEnumerable<string> columnsToShow)
        {
            try
            {
                string dbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BRIREREL", "plates.db");
                // Shared mode lets this connection open the file alongside other connections to
                // the same database.
                string connectionString = $"Filename={dbPath};Mode=Shared";

                using (LiteDatabase liteDatabase = new LiteDatabase(connectionString))
                {
                    List<BsonDocument> documents = liteDatabase.GetCollection(collectionName).FindAll().ToList();
                    DataTable dataTable = new DataTable();

                    // Without a column list, only the first document's keys are used. If it has
                    // _id and Name but a later document also has Colour, Colour is not shown.
                    List<string> columns = ((columnsToShow != null) ? columnsToShow.ToList() : documents.FirstOrDefault()?.Keys.ToList());
                    // An empty collection with no column list stops here with a message and no
                    // grid.
                    if (columns == null || columns.Count == 0)
                    {
                        MessageBox.Show("No data to show.");
                        return;
                    }

                    foreach (string column in columns)
                    {
                        dataTable.Columns.Add(column);
                    }

                    foreach (BsonDocument doc in documents)
                    {
                        DataRow dataRow = dataTable.NewRow();
                        foreach (string column in columns)
                        {
                            // A field a document lacks becomes an empty string; present values are
                            // shown through ToString.
                            dataRow[column] = (doc.ContainsKey(column) ? doc[column]?.ToString() : "");
                        }

                        dataTable.Rows.Add(dataRow);
                    }

                    // Binding DefaultView lets the DataGrid produce one column per table column.
                    DataGridViewer.ItemsSource = dataTable.DefaultView;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to load data: " + ex.Message);
            }
        }
    }
}
