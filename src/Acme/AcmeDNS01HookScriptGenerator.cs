/*
 * Generates a bash script for certbot to run as its DNS-01 auth and cleanup hook, and writes it to
 * disk. The port overload builds a loopback callback URL and passes it to the URL overload, which
 * does the work. The script checks certbot's environment variables and a token file, maps
 * certbot's action to "present" or "cleanup", and POSTs a JSON payload to the callback URL with
 * the token in a header. It logs each step to dns.log beside the script. Embedded paths and the
 * URL go through BashSingleQuote, so they reach bash as literal text.
 */
namespace AlreLio.Acme;

public static class AcmeDNS01HookScriptGenerator
{
    public static Task WriteCertbotHookScriptAsync(
        string scriptPath,
        int listenPort,
        string tokenFilePath,
        CancellationToken cancellationToken = default)
    {
        string callbackUrl = $"http://127.0.0.1:{listenPort}/v1/api/internal/acme/dns-01";
        return WriteCertbotHookScriptAsync(scriptPath, callbackUrl, tokenFilePath, cancellationToken);
    }

    public static Task WriteCertbotHookScriptAsync(
        string scriptPath,
        string callbackUrl,
        string tokenFilePath,
        CancellationToken cancellationToken = default)
    {
        // For a bare file name such as "hook.sh", GetDirectoryName returns an empty string, so the
        // log becomes the relative path "dns.log".
        string hookLog = Path.Combine(Path.GetDirectoryName(scriptPath)!, "dns.log");
        string hookLogSingleQuoted = BashSingleQuote(hookLog);
        string tokenFileSingleQuoted = BashSingleQuote(tokenFilePath);
        // The URL is trimmed first, so surrounding whitespace does not end up inside the quoted
        // bash value.
        string callbackUrlSingleQuoted = BashSingleQuote(callbackUrl.Trim());

        // The triple-dollar raw string needs three braces for C# interpolation, so bash's ${...}
        // and curl's %{http_code} stay literal. The token reaches curl through a
        // process-substitution header file rather than its argument list. Curl's response body
        // goes to a temporary file named with the shell's PID, which is removed on every exit path
        // after the request.
        string script = $$$"""
            #!/bin/bash
            set -euo pipefail
            ACTION="${1:-}"
            DOMAIN="${CERTBOT_DOMAIN:-}"
            VALIDATION="${CERTBOT_VALIDATION:-${CERTBOT_TOKEN:-}}"
            LOG={{{hookLogSingleQuoted}}}
            TOKEN_FILE={{{tokenFileSingleQuoted}}}
            CALLBACK_URL={{{callbackUrlSingleQuoted}}}

            echo "[$(date -u +%Y-%m-%dT%H:%M:%SZ)] hook $ACTION domain=$DOMAIN" >> "$LOG"

            if [ -z "$DOMAIN" ] || [ -z "$VALIDATION" ]; then
              echo "CERTBOT_DOMAIN and CERTBOT_VALIDATION (or CERTBOT_TOKEN) are required." >> "$LOG"
              exit 1
            fi

            if [ ! -f "$TOKEN_FILE" ]; then
              echo "Token file not found: $TOKEN_FILE" >> "$LOG"
              exit 1
            fi

            TOKEN="$(cat "$TOKEN_FILE")"
            if [ -z "$TOKEN" ]; then
              echo "Token file is empty." >> "$LOG"
              exit 1
            fi

            case "$ACTION" in
              auth)
                HOOK_ACTION="present"
                ;;
              cleanup)
                HOOK_ACTION="cleanup"
                ;;
              *)
                echo "Unknown hook action: $ACTION (expected auth or cleanup)" >> "$LOG"
                exit 1
                ;;
            esac

            PAYLOAD=$(printf '{"action":"%s","domain":"%s","validation":"%s"}' "$HOOK_ACTION" "$DOMAIN" "$VALIDATION")

            HTTP_CODE=$(curl -sS -o /tmp/cp-acme-dns-resp.$$ -w '%{http_code}' \
              -X POST "$CALLBACK_URL" \
              -H "Content-Type: application/json" \
              -H @<(printf 'X-Acme-Dns-Token: %s\n' "$TOKEN") \
              -d "$PAYLOAD") || {
              echo "curl failed for ACME DNS hook" >> "$LOG"
              rm -f /tmp/cp-acme-dns-resp.$$
              exit 1
            }

            if [ "$HTTP_CODE" -lt 200 ] || [ "$HTTP_CODE" -ge 300 ]; then
              echo "ACME DNS hook HTTP $HTTP_CODE: $(cat /tmp/cp-acme-dns-resp.$$ 2>/dev/null || true)" >> "$LOG"
              rm -f /tmp/cp-acme-dns-resp.$$
              exit 1
            fi

            rm -f /tmp/cp-acme-dns-resp.$$
            echo "[$(date -u +%Y-%m-%dT%H:%M:%SZ)] hook $ACTION ok" >> "$LOG"
            exit 0

            """;

        // The raw literal takes the source file's line endings, so CRLF is turned into LF to keep
        // carriage returns out of the bash commands. Any existing file is overwritten.
        return File.WriteAllTextAsync(scriptPath, script.Replace("\r\n", "\n"), cancellationToken);
    }

    /// <summary>
    /// Each quote closes the string, adds a double-quoted quote and reopens it, so O'Brien becomes
    /// 'O'"'"'Brien'.
    /// </summary>
    private static string BashSingleQuote(string path)
    {
        // Single-quoted bash strings cannot contain single quotes; use concatenation.
        return "'" + path.Replace("'", "'\"'\"'", StringComparison.Ordinal) + "'";
    }
}
