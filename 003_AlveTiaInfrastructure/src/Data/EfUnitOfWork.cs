namespace AlveTia.Infrastructure.Data
{
    // وحدة العمل بأسلوب EF Core لتجميع العمليات المكانية تحت حماية Transaction
    // EF Core-based Unit of Work to batch database operations under a single transaction
    public class EfUnitOfWork : AlveTia.Core.Interfaces.IUnitOfWork
    {
        private readonly TalraRaDbContext _dbContext;

        public EfUnitOfWork(TalraRaDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// Commits everything pending on the shared context in one transaction and returns the
        /// number of entries written.
        /// </summary>
        public Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            return _dbContext.SaveChangesAsync(cancellationToken);
        }
    }
}
