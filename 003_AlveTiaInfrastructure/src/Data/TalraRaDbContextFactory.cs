/*
 * Builds a TalraRaDbContext for EF Core design-time tooling such as migrations, without the app's
 * own configuration. The command-line args are ignored, and the context always uses SQLite.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using System;
using System.IO;

namespace AlveTia.Infrastructure.Data
{
    public class TalraRaDbContextFactory : IDesignTimeDbContextFactory<TalraRaDbContext>
    {
        public TalraRaDbContext CreateDbContext(string[] args)
        {
            var optionsBuilder = new DbContextOptionsBuilder<TalraRaDbContext>();
            
            // The file path sits under the current user's local application data folder, in an
            // AlveTia subfolder.
            string dbPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), 
                "AlveTia", 
                "alvetia.db");
                
            optionsBuilder.UseSqlite($"Data Source={dbPath}");

            return new TalraRaDbContext(optionsBuilder.Options);
        }
    }
}
