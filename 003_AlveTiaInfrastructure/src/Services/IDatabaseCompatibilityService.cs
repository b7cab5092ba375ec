/*
 * Declares one asynchronous, cancellable operation that runs against a TalraRaDbContext supplied
 * by the caller, who keeps ownership of that context.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using AlveTia.Core.Interfaces;
using AlveTia.Core.Models;
using AlveTia.Infrastructure.Data;

namespace AlveTia.Infrastructure.Services;

public interface IDatabaseCompatibilityService
{
    Task EnsureCompatibleAsync(TalraRaDbContext dbContext, CancellationToken cancellationToken = default);
}
