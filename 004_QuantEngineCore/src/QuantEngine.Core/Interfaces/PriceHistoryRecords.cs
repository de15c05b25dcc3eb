/*
 * Positional records hold daily price bars and per-ticker summaries of stored row count and date
 * span.
 */
using System;

namespace QuantEngine.Core.Interfaces;
public record PriceHistoryDailyRecord(string Ticker, DateOnly TradeDate, decimal Open, decimal High, decimal Low, decimal Close, long Volume, string Source, string? ProvenanceJson = null);
public record PriceHistorySummaryRecord(string Ticker, int RowCount, DateOnly FirstDate, DateOnly LastDate);
