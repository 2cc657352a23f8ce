/*
 * Applies a fixed list of FluentMigrator migrations through the runner resolved from the engine
 * container, logging failures instead of throwing so callers continue regardless.
 */
using System;
using System.Threading.Tasks;
using FluentMigrator;
using FluentMigrator.Runner;
using Nop.Core.Infrastructure;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit.Data;

public static class SchemaRepair
{
	public static async Task EnsureSchemaAsync()
	{
		// Resolved outside the try so both catch blocks can log.
		var logger = EngineContext.Current.Resolve<ILogger>();
		try
		{
			var migrationRunner = EngineContext.Current.Resolve<IMigrationRunner>();
			IMigration[] migrations = new IMigration[] { new MapCreatedByRunIdMigration() };
			foreach (IMigration migration in migrations)
			{
				// Each migration is guarded alone, so one failure does not stop the rest.
				try
				{
					migrationRunner.Up(migration);
				}
				catch (Exception exception)
				{
					await logger.ErrorAsync("SchemaRepair: migration " + migration.GetType().Name + " failed", exception);
				}
			}
		}
		catch (Exception exception)
		{
			await logger.ErrorAsync("SchemaRepair: failed to run migrations", exception);
		}
	}
}
