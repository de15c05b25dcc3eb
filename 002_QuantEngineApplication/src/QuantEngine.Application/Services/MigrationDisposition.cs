/*
 * Two-valued choice, Keep or Migrate, used for migration decisions.
 */
namespace QuantEngine.Application.Services;

public enum MigrationDisposition { Keep, Migrate }
