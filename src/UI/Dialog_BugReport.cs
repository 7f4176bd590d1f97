/*
 * A modal window collects an optional email and a required message, posts them as a JSON row
 * through SupabaseClient.Upsert, and shows the outcome on a status line. A status starting with
 * "!" marks an error: it turns the line red and the "!" is stripped before display.
 */
using UnityEngine;
using Verse;
using WorldOfRim.Infrastructure;

namespace WorldOfRim.UI
{
    public class Dialog_BugReport : Window
    {
        public override Vector2 InitialSize => new Vector2(420f, 340f);

        private string email = "";
        private string message = "";
        private string status = "";

        public Dialog_BugReport()
        {
            // There is no default close button; Cancel, Send and clicking outside are the ways the
            // window is closed.
            doCloseButton = false;
            absorbInputAroundWindow = true;
            closeOnClickedOutside = true;
        }

        public override void DoWindowContents(Rect inRect)
        {
            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(0, 0, inRect.width, 30), Translator.Translate("WorldOfRim_BugReportTitle"));
            Text.Font = GameFont.Small;

            // y accumulates the heights of the stacked title, email, message and status rows.
            float y = 40f;

            Widgets.Label(new Rect(0, y, inRect.width, 22), Translator.Translate("WorldOfRim_BugReportEmail"));
            y += 24f;
            email = Widgets.TextField(new Rect(0, y, inRect.width, 28), email);
            y += 36f;

            Widgets.Label(new Rect(0, y, inRect.width, 22), Translator.Translate("WorldOfRim_BugReportMessage"));
            y += 24f;
            message = Widgets.TextArea(new Rect(0, y, inRect.width, 100), message);
            y += 110f;

            if (!string.IsNullOrEmpty(status))
            {
                // The "!" prefix selects red and any other status is shown in green.
                GUI.color = status.StartsWith("!") ? Color.red : Color.green;
                Widgets.Label(new Rect(0, y, inRect.width, 22), status.TrimStart('!'));
                GUI.color = Color.white;
                y += 26f;
            }

            float btnW = 120f;
            float gap = 12f;
            // The buttons are anchored to the bottom of inRect regardless of how far y has
            // advanced.
            float btnY = inRect.height - 35f;

            if (Widgets.ButtonText(new Rect(inRect.width - btnW * 2 - gap, btnY, btnW, 35), Translator.Translate("WorldOfRim_Cancel")))
                Close();

            if (Widgets.ButtonText(new Rect(inRect.width - btnW, btnY, btnW, 35), Translator.Translate("WorldOfRim_BugReportSend")))
            {
                // A message that is empty or only whitespace sets an error status and skips
                // sending; the email may stay empty.
                if (string.IsNullOrEmpty(message.Trim()))
                {
                    status = "!" + Translator.Translate("WorldOfRim_BugReportEmpty");
                    return;
                }
                SubmitReport();
            }
        }

        private void SubmitReport()
        {
            // Falls back to "unknown" and an empty channel id when either value is null.
            string streamerId = TwitchAuth.StreamerId ?? "unknown";
            string channelId = Main.Settings.channelId ?? "";

            // Escape strings for JSON
            string safeEmail   = SupabaseClient.EscapeJsonPublic(email.Trim());
            string safeMessage = SupabaseClient.EscapeJsonPublic(message.Trim());

            string bodyJson = "{\"source\":\"mod\",\"user_id\":\""+streamerId+"\",\"channel_id\":\""+channelId+"\",\"email\":\""+safeEmail+"\",\"message\":\""+safeMessage+"\"}";

            string url = "https://bugreports.example/rest/v1/bug_reports";
            string result = SupabaseClient.Upsert(url, bodyJson);

            // The send counts as successful when a result came back or no LastError is set. The
            // fields are cleared only then, so a failed send keeps the text for another try.
            if (result != null || SupabaseClient.LastError == null)
            {
                status = Translator.Translate("WorldOfRim_BugReportSent");
                message = "";
                email = "";
            }
            else
            {
                status = "!" + Translator.Translate("WorldOfRim_BugReportError");
                Log.Warning("[WorldOfRim] Bug report failed: " + SupabaseClient.LastError);
            }
        }
    }
}
