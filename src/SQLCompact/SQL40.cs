/*
 * Registers SQL Server Compact 4.0 as an ADO.NET provider at runtime and redirects paths for
 * 32-bit processes. Initialize edits the in-memory system.data provider table, replacing any row
 * for the 3.5 invariant name with one that points to the 4.0 factory. EnsureStoragePath swaps
 * system32 segments for SysWOW64 and creates each missing directory along the way.
 */
using System;
using System.Data;
using System.Configuration;
using Brarovo.Front.Api;
using System.IO;
using System.Linq;

namespace SQLCompact
{
    internal class SQL40
    {
        public static void Initialize()
        {
            try
            {
                string name = "Microsoft SQL Server Compact Data Provider 4.0";
                string nameObsolete = "System.Data.SqlServerCe.3.5";
                string description = ".NET Framework Data Provider for Microsoft SQL Server Compact";
                string fullAssemblyName = "System.Data.SqlServerCe.SqlCeProviderFactory, System.Data.SqlServerCe, Version=4.0.0.0, Culture=neutral, PublicKeyToken=89845dcd8080cc91";


                // The provider table is read from configuration and changed in place; with no
                // section or no table, nothing is registered.
                DataSet dataSet = ConfigurationManager.GetSection("system.data") as DataSet;
                if (dataSet != null && dataSet.Tables.Count > 0)
                {
                    DataTable dataTable = dataSet.Tables[0];

                    foreach (DataRow dataRow in dataTable.Rows)
                    {
                        if (dataRow["InvariantName"] as string == nameObsolete)
                        {
                            dataTable.Rows.Remove(dataRow);
                            // Leaving the loop right after Remove avoids enumerating a collection
                            // that has just changed.
                            break;
                        }
                    }
                    // The new row keeps the 3.5 invariant name, so code asking for that name gets
                    // the 4.0 factory.
                    dataTable.Rows.Add(name, description, nameObsolete, fullAssemblyName);
                }
                PluginContext.Log.Info($"{name} connected");
            }
            catch (ConstraintException)
            {
                // A constraint violation from Rows.Add is logged here and not rethrown.
                PluginContext.Log.Info("Microsoft SQL Server Compact Data Provider 4.0 not connected");
            }
        }

        public static string EnsureStoragePath(string storagePath)
        {
            // Only a 32-bit process on a 64-bit OS is redirected; any other process gets the path
            // back unchanged.
            if (!(Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess))
            {
                return storagePath;
            }
            string[] segments = storagePath
                .Split(Path.DirectorySeparatorChar)
                .Select(s => s.ToLower() == "system32" ? "SysWOW64" : s)
                .ToArray();
            if (!segments.Contains("SysWOW64"))
            {
                return storagePath;
            }
            string ensuredStoragePath = string.Empty;

            bool first = true;
            foreach (string segment in segments)
            {
                // The first segment, such as "C:", gets a separator at index 2 so the combined
                // path is rooted; for example, C:\Windows\System32\data creates C:\, C:\Windows,
                // C:\Windows\SysWOW64 and C:\Windows\SysWOW64\data as needed.
                ensuredStoragePath = Path.Combine(
                    ensuredStoragePath,
                    first ? segment.Insert(2, Path.DirectorySeparatorChar.ToString()) : segment
                );
                if (first)
                {
                    first = false;
                }
                if (!Directory.Exists(ensuredStoragePath))
                {
                    PluginContext.Log.InfoFormat("Creating '{0}'", ensuredStoragePath);
                    Directory.CreateDirectory(ensuredStoragePath);
                }
            }
            // The result is joined from the rewritten segments, not taken from the built-up path.
            return string.Join(Path.DirectorySeparatorChar.ToString(), segments);
        }
    }
}
