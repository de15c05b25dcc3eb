#!/usr/bin/env bash
# Starts the program as its users run it: PostgreSQL with database quantengine and its schema,
# the KIS Open API / Telegram stand-in (stubs/KisOpenApiStandIn) on http://127.0.0.1:5080 with a small
# sample CSV of daily bars, and the web app on http://127.0.0.1:5000 pointed at the stand-in.
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
STANDIN_URL="http://127.0.0.1:5080"
bash "$ROOT/scripts/db.sh" quantengine

# Sample bars: the last 10 days (KST) for the six tickers of the Start page.
DATA="$ROOT/Temp/standin"
mkdir -p "$DATA"
CSV="$DATA/sample_bars.csv"
echo "ticker,date,open,high,low,close,volume,short_share" > "$CSV"
for spec in 005930:71000 000660:182000 051910:352000 005380:241000 010140:9800 005490:388000; do
    ticker="${spec%%:*}"; base="${spec##*:}"
    for i in $(seq 9 -1 0); do
        day="$(date -u -d "+9 hours -$i days" +%Y%m%d)"
        close=$(( base + (9 - i) * base / 200 ))
        echo "$ticker,$day,$(( close - base / 100 )),$(( close + base / 50 )),$(( close - base / 40 )),$close,$(( 1000000 + i * 12345 )),1.$i" >> "$CSV"
    done
done

export KIS_API_DOMAIN="$STANDIN_URL"
export KIS_APP_Key_TEST="${KIS_APP_Key_TEST:-local-app-key}"
export KIS_APP_Secret_TEST="${KIS_APP_Secret_TEST:-local-app-secret}"
export Telegram__BotToken="${Telegram__BotToken:-local-bot-token}"
export Telegram__ChatId="${Telegram__ChatId:-local-chat}"
export Telegram__ApiBaseUrl="$STANDIN_URL"

dotnet build "$ROOT/QuantEngine.sln" -v q -nologo -clp:ErrorsOnly
(cd "$ROOT/stubs/KisOpenApiStandIn" && exec dotnet run --no-build -- --urls "$STANDIN_URL" --Bars="$CSV" \
    --AppKey="$KIS_APP_Key_TEST" --AppSecret="$KIS_APP_Secret_TEST" \
    --TelegramToken="$Telegram__BotToken" --TelegramOutbox="$DATA/telegram_outbox.jsonl") &
STANDIN_PID=$!
trap 'kill $STANDIN_PID 2>/dev/null || true' EXIT
cd "$ROOT/003_QuantEngineWeb/src/QuantEngine.Web"
dotnet run --no-build -- --urls "http://127.0.0.1:5000"
