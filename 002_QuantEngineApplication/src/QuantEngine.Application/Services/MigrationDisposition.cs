using Microsoft.Extensions.Logging;
using QuantEngine.Core.Interfaces;
using QuantEngine.Core.Models;
using QuantEngine.Application.Models;

namespace QuantEngine.Application.Services;

public enum MigrationDisposition { Keep, Migrate }
