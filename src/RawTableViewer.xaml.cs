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
                string path = $"Filename={dbPath};Mode=Shared";

                using (LiteDatabase liteDatabase = new LiteDatabase(path))
                {
                    List<BsonDocument> list = liteDatabase.GetCollection(collectionName).FindAll().ToList();
                    DataTable dataTable = new DataTable();

                    // Without a column list, columns come from the first document only, so fields
                    // that appear only in later documents are not shown. An empty collection with
                    // no list shows the message and leaves the grid empty.
                    List<string> list2 = ((columnsToShow != null) ? columnsToShow.ToList() : list.FirstOrDefault()?.Keys.ToList());
                    if (list2 == null || list2.Count == 0)
                    {
                        MessageBox.Show("No data to show.");
                        return;
                    }

                    foreach (string col in list2)
                    {
                        // Columns default to string, so the grid sorts text-wise: "10" comes
                        // before "9".
                        dataTable.Columns.Add(col);
                    }

                    foreach (BsonDocument doc in list)
                    {
                        DataRow dataRow = dataTable.NewRow();
                        foreach (string col2 in list2)
                        {
                            // Fields missing from a document show as empty cells rather than
                            // failing the row.
                            dataRow[col2] = (doc.ContainsKey(col2) ? doc[col2]?.ToString() : "");
                        }

                        dataTable.Rows.Add(dataRow);
                    }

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
