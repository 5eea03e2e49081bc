/*
 * Terminal repository: generic Repository behavior exposed through ITerminalRepository, with
 * nothing added.
 */
using Data.Context.DbContexts;
using Shared.Common.Entities;
using Shared.DB.Interfaces;

namespace Shared.DB.Repositories;

public class TerminalRepository(AppDbContext dbContext) : Repository<Terminal>(dbContext), ITerminalRepository
{
}
