/*
 * Renders the admin configuration page, with its fields pre-filled from AppConfig.Instance rather
 * than from the page model. ExecuteAsync writes the markup in order and builds three POST forms,
 * for settings, key regeneration and restart, through RenderFormAsync. The settings form body is a
 * deferred delegate, and it opens nested option scopes for the ON/OFF selects. Every tag scope
 * follows one sequence: ScopeManager.Begin sets the shared executionContext field, helpers and
 * attributes are added, and RunTagHelpersAsync writes the output and calls End, which hands back
 * the enclosing context. A Scripts section sends the restart form with fetch and shows the result
 * in place instead of navigating away.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Html;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Razor;
    using Microsoft.AspNetCore.Mvc.Razor.Internal;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.TagHelpers;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Razor.Hosting;
    using Microsoft.AspNetCore.Razor.Runtime.TagHelpers;
    using Microsoft.AspNetCore.Razor.TagHelpers;

    /// <summary>
    /// The identifier ties this class to the Config.cshtml view path. The model type is object
    /// because the page reads every value from the static AppConfig.Instance.
    /// </summary>
    [RazorCompiledItemMetadata("Identifier", "/Views/Admin/Config.cshtml")]
    [System.Runtime.CompilerServices.CreateNewOnMetadataUpdate]
    internal sealed class Views_Admin_Config : RazorPage<object>
    {
        /// <summary>
        /// These static attribute instances are shared by every render and are never modified. The
        /// True/False values feed the option helpers, and the post value feeds the forms.
        /// </summary>
        private static readonly TagHelperAttribute TrueValueAttribute = new TagHelperAttribute("value", "true", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute FalseValueAttribute = new TagHelperAttribute("value", "false", HtmlAttributeValueStyle.DoubleQuotes);
        private static readonly TagHelperAttribute PostMethodAttribute = new TagHelperAttribute("method", "post", HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// The id is wrapped in HtmlString so it is written as-is, and it must stay "restartForm"
        /// because the script looks the form up by that id.
        /// </summary>
        private static readonly TagHelperAttribute RestartFormIdAttribute = new TagHelperAttribute("id", new HtmlString("restartForm"), HtmlAttributeValueStyle.DoubleQuotes);

        /// <summary>
        /// All these fields are overwritten for each tag. executionContext always holds the
        /// innermost open scope, so nested Begin/End calls must stay paired or later tags attach to
        /// the wrong context.
        /// </summary>
        private readonly TagHelperRunner tagHelperRunner = new TagHelperRunner();
        private TagHelperExecutionContext executionContext;
        private string stringValueBuffer;
        private TagHelperScopeManager scopeManager;
        private FormTagHelper formTagHelper;
        private RenderAtEndOfFormTagHelper renderAtEndOfFormTagHelper;
        private OptionTagHelper optionTagHelper;

        public Views_Admin_Config()
        {
        }

        /// <summary>
        /// Creates the scope manager on first use and binds it to the page's writing-scope methods,
        /// so tag helper bodies are captured into buffers instead of going straight to the
        /// response.
        /// </summary>
        private TagHelperScopeManager ScopeManager
        {
            get
            {
                if (scopeManager == null)
                {
                    scopeManager = new TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return scopeManager;
            }
        }

        /// <summary>
        /// These properties are filled by the view activator before ExecuteAsync runs. Url resolves
        /// the form actions, and Html supplies antiforgery tokens and Raw.
        /// </summary>
        [RazorInject]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }

        [RazorInject]
        public IUrlHelper Url { get; private set; }

        [RazorInject]
        public IViewComponentHelper Component { get; private set; }

        [RazorInject]
        public IJsonHelper Json { get; private set; }

        [RazorInject]
        public IHtmlHelper<object> Html { get; private set; }

        /// <summary>
        /// The page is written strictly top to bottom, so the order of the WriteLiteral and
        /// RenderFormAsync calls is the order of the HTML. The Scripts section is only registered
        /// here and is emitted wherever the layout renders it.
        /// </summary>
        public override async Task ExecuteAsync()
        {
            WriteLiteral("\r\n<div class=\"row\">\r\n    <div class=\"col-lg-6 offset-lg-3\">\r\n\r\n        <h2><i class=\"bi bi-wrench\"></i> Configuration</h2>\r\n\r\n        ");
            await RenderFormAsync("7e5051b49e341a0eefad89a1029bc15a621e7c43ca9a00c6480812c5a1d499ff4870", RenderSettingsFormBodyAsync, null, Url.Action("SaveConfig", "Admin"), 292, 34);
            WriteLiteral("\r\n\r\n        <div class=\"mb-3\">\r\n            ");
            await RenderFormAsync("7e5051b49e341a0eefad89a1029bc15a621e7c43ca9a00c6480812c5a1d499ff4893", RenderRegenerateKeysFormBody, null, Url.Action("RegenerateKeys", "Admin"), 4848, 45);
            WriteLiteral("\r\n        </div>\r\n\r\n        <h4>Service</h4>\r\n        <p>Restart the application to apply TURN configuration or DNS changes. Active connections will be disconnected.</p>\r\n        ");
            await RenderFormAsync("7e5051b49e341a0eefad89a1029bc15a621e7c43ca9a00c6480812c5a1d499ff28934", RenderRestartFormBody, RestartFormIdAttribute, Url.Action("Restart", "Admin"), 5176, 31);
            WriteLiteral("\r\n        <p id=\"restartStatus\" role=\"status\" class=\"mt-2\"></p>\r\n\r\n    </div>\r\n</div>\r\n");
            // The script cancels the normal submit, asks for confirmation, and posts the form's
            // FormData, which includes the antiforgery field written by RenderRestartFormBody. The
            // button is re-enabled only on failure, so after a successful request it stays
            // disabled until the page reloads.
            DefineSection("Scripts", () =>
            {
                // The two Replace calls first reduce every line ending to \n and then expand them
                // all to \r\n, so the script always goes out with CRLF whatever line endings the
                // literal holds.
                WriteLiteral(@"
    <script>
        document.getElementById('restartForm').addEventListener('submit', async event => {
            event.preventDefault();
            if (!confirm('Restart the application? Active connections will be disconnected.')) return;
            const form = event.currentTarget;
            const button = form.querySelector('button');
            const status = document.getElementById('restartStatus');
            button.disabled = true;
            status.textContent = 'Requesting restart...';
            try {
                const response = await fetch(form.action, { method: 'POST', body: new FormData(form) });
                if (!response.ok) throw new Error('Restart request failed (HTTP ' + response.status + ').');
                status.textContent = 'Restart requested. Refresh this page in a few seconds.';
            } catch (error) {
                status.textContent = error.message;
                button.disabled = false;
            }
        });
    </script>
".Replace("\r\n", "\n").Replace("\n", "\r\n"));
                return Task.CompletedTask;
            });
        }

        /// <summary>
        /// This runs as the settings form's child content, inside the form's execution context. The
        /// option scopes it opens are nested and get closed again by RunTagHelpersAsync.
        /// </summary>
        private async Task RenderSettingsFormBodyAsync()
        {
            // Writes the antiforgery hidden field inside the settings form so it is posted along
            // with the settings.
            Write(Html.AntiForgeryToken());
            WriteLiteral("\r\n\r\n            <h4>General Settings</h4>\r\n\r\n            <div class=\"mb-3\">\r\n                <label>App Title</label>\r\n                <input type=\"text\" name=\"appTitle\" class=\"form-control\" placeholder=\"Elratra Workspaces\"");
            WriteAttribute("value", Dravilor.Workspace.AppConfig.Instance.AppTitle, 551, 587);
            WriteLiteral(" />\r\n            </div>\r\n\r\n            <h4>Communication</h4>\r\n\r\n            <div class=\"mb-3\">\r\n                <label for=\"chatMessageLimit\">Messages retained per channel</label>\r\n                <input type=\"number\" id=\"chatMessageLimit\" name=\"chatMessageLimit\" class=\"form-control\" required min=\"1\"");
            // The max comes from AppConfig.MaxChatMessageLimit and the min is fixed at 1. Both are
            // browser-side limits only.
            WriteAttribute("max", Dravilor.Workspace.AppConfig.MaxChatMessageLimit, 890, 926);
            WriteAttribute("value", Dravilor.Workspace.AppConfig.Instance.ChatMessageLimit, 927, 971);
            WriteLiteral(" />\r\n            </div>\r\n\r\n            <div class=\"mb-3\">\r\n                <label for=\"turnHost\">TURN hostname or IPv4 address</label>\r\n                <input type=\"text\" id=\"turnHost\" name=\"turnHost\" class=\"form-control\"");
            // Falls back to TurnPublicIp when TurnHost is null, empty or whitespace. For example,
            // a TurnHost of "  " displays the public IP, while any non-blank TurnHost is shown
            // unchanged.
            WriteAttribute("value", string.IsNullOrWhiteSpace(Dravilor.Workspace.AppConfig.Instance.TurnHost) ? Dravilor.Workspace.AppConfig.Instance.TurnPublicIp : Dravilor.Workspace.AppConfig.Instance.TurnHost, 1193, 1322);
            WriteLiteral(" placeholder=\"turn.example.com\" />\r\n                <div class=\"form-text\">Use localhost for local development, or a public DNS name with an IPv4 (A) record pointing to your TURN endpoint. Changes, including DNS IP changes, require an application restart.</div>\r\n            </div>\r\n\r\n            <h4>SMTP Settings</h4>\r\n\r\n            <div class=\"mb-3\">\r\n                <label>SMTP User</label>\r\n                <input type=\"text\" name=\"smtpUser\" class=\"form-control\" placeholder=\"SMTP User\"");
            WriteAttribute("value", Dravilor.Workspace.AppConfig.Instance.SmtpUser, 1815, 1851);
            WriteLiteral(" />\r\n            </div>\r\n\r\n            <div class=\"mb-3\">\r\n                <label>SMTP Password</label>\r\n                <input type=\"password\" name=\"smtpPwd\" class=\"form-control\" placeholder=\"SMTP Password\"");
            WriteAttribute("value", Dravilor.Workspace.AppConfig.Instance.SmtpPwd, 2059, 2094);
            WriteLiteral(" />\r\n            </div>\r\n\r\n            <div class=\"mb-3\">\r\n                <label>SMTP Host</label>\r\n                <input type=\"text\" name=\"smtpHost\" class=\"form-control\" placeholder=\"SMTP Host\" required");
            WriteAttribute("value", Dravilor.Workspace.AppConfig.Instance.SmtpHost, 2300, 2336);
            WriteLiteral(" />\r\n            </div>\r\n\r\n            <div class=\"mb-3\">\r\n                <label>SMTP Port</label>\r\n                <input type=\"number\" name=\"smtpPort\" class=\"form-control\" placeholder=\"SMTP Port\" required min=\"1\" max=\"65535\"");
            WriteAttribute("value", Dravilor.Workspace.AppConfig.Instance.SmtpPort, 2564, 2600);
            WriteLiteral(" />\r\n            </div>\r\n\r\n            <div class=\"mb-3\">\r\n                <label>SMTP SSL</label>\r\n                <select name=\"smtpSsl\" class=\"form-select\">\r\n");
            // Both branches render ON followed by OFF and differ only in which option is marked
            // selected and in the scope ids. For example, SmtpSsl true gives ON selected and OFF
            // not selected.
            if (Dravilor.Workspace.AppConfig.Instance.SmtpSsl)
            {
                await RenderOnOffOptionsAsync(true, "7e5051b49e341a0eefad89a1029bc15a621e7c43ca9a00c6480812c5a1d499ff11422", "7e5051b49e341a0eefad89a1029bc15a621e7c43ca9a00c6480812c5a1d499ff13013");
            }
            else
            {
                await RenderOnOffOptionsAsync(false, "7e5051b49e341a0eefad89a1029bc15a621e7c43ca9a00c6480812c5a1d499ff14584", "7e5051b49e341a0eefad89a1029bc15a621e7c43ca9a00c6480812c5a1d499ff15852");
            }
            WriteLiteral("                </select>\r\n            </div>\r\n\r\n            <h4>Security Settings</h4>\r\n\r\n            <div class=\"mb-3\">\r\n                <label>Two Factor Authentication</label>\r\n                <select name=\"twoFactor\" class=\"form-select\">\r\n");
            if (Dravilor.Workspace.AppConfig.Instance.TwoFactorEnabled)
            {
                await RenderOnOffOptionsAsync(true, "7e5051b49e341a0eefad89a1029bc15a621e7c43ca9a00c6480812c5a1d499ff18259", "7e5051b49e341a0eefad89a1029bc15a621e7c43ca9a00c6480812c5a1d499ff19850");
            }
            else
            {
                await RenderOnOffOptionsAsync(false, "7e5051b49e341a0eefad89a1029bc15a621e7c43ca9a00c6480812c5a1d499ff21421", "7e5051b49e341a0eefad89a1029bc15a621e7c43ca9a00c6480812c5a1d499ff22689");
            }
            WriteLiteral("                </select>\r\n            </div>\r\n\r\n            <div class=\"mb-3\">\r\n                <label>Backup API Key</label>\r\n                <input name=\"apiKey\" class=\"form-control\" placeholder=\"Backup API Key\"");
            WriteAttribute("value", Dravilor.Workspace.AppConfig.Instance.ApiKey, 4081, 4115);
            WriteLiteral(" />\r\n            </div>\r\n\r\n            <div class=\"mb-3\">\r\n                <label>RSA Private Key</label>\r\n                <textarea name=\"privateKey\" class=\"form-control\" placeholder=\"RSA Private Key\" rows=\"3\">");
            // Write HTML-encodes the key text, so characters such as < inside the key appear
            // literally in the textarea instead of being read as markup.
            Write(Dravilor.Workspace.AppConfig.Instance.RsaPrivateKey);
            WriteLiteral("</textarea>\r\n            </div>\r\n\r\n            <div class=\"mb-3\">\r\n                <label>RSA Public Key</label>\r\n                <textarea name=\"publicKey\" class=\"form-control\" placeholder=\"RSA Public Key\" rows=\"3\">");
            Write(Dravilor.Workspace.AppConfig.Instance.RsaPublicKey);
            WriteLiteral("</textarea>\r\n            </div>\r\n\r\n            <div class=\"mb-3\">\r\n                <button type=\"submit\" class=\"btn btn-primary w-100 d-block\">Apply</button>\r\n            </div>\r\n        ");
        }

        /// <summary>
        /// The body is synchronous, so it returns an already-completed task to fit the
        /// Func&lt;Task&gt; that RenderFormAsync expects.
        /// </summary>
        private Task RenderRegenerateKeysFormBody()
        {
            WriteLiteral("\r\n                ");
            Write(Html.AntiForgeryToken());
            WriteLiteral("\r\n                <button type=\"submit\" class=\"btn btn-warning w-100 d-block\">Regenerate Keys</button>\r\n            ");
            return Task.CompletedTask;
        }

        private Task RenderRestartFormBody()
        {
            WriteLiteral("\r\n            ");
            Write(Html.AntiForgeryToken());
            WriteLiteral("\r\n            <button type=\"submit\" class=\"btn btn-outline-warning w-100\">Restart application</button>\r\n        ");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Writes one attribute whose value starts right after the prefix. For example, with
        /// "value" and offsets 551/587, the prefix " value=\"" is 8 characters, so valueOffset is
        /// 559 and the value length is 587 - 559 = 28. Because there is a single value, Razor omits
        /// the whole attribute when that value is null or false.
        /// </summary>
        private void WriteAttribute(string name, object value, int prefixOffset, int suffixOffset)
        {
            string prefix = " " + name + "=\"";
            int valueOffset = prefixOffset + prefix.Length;
            BeginWriteAttribute(name, prefix, prefixOffset, "\"", suffixOffset, 1);
            WriteAttributeValue("", valueOffset, value, valueOffset, suffixOffset - valueOffset, false);
            EndWriteAttribute();
        }

        /// <summary>
        /// The order of steps matters: Begin opens the scope with the body, the form and
        /// end-of-form helpers are attached, the optional id and method are added, then action, and
        /// only then do the helpers run.
        /// </summary>
        private async Task RenderFormAsync(string uniqueId, Func<Task> body, TagHelperAttribute idAttribute, string action, int actionOffset, int actionLength)
        {
            executionContext = ScopeManager.Begin("form", TagMode.StartTagAndEndTag, uniqueId, body);
            formTagHelper = CreateTagHelper<FormTagHelper>();
            executionContext.Add(formTagHelper);
            renderAtEndOfFormTagHelper = CreateTagHelper<RenderAtEndOfFormTagHelper>();
            executionContext.Add(renderAtEndOfFormTagHelper);
            if (idAttribute != null)
            {
                executionContext.AddHtmlAttribute(idAttribute);
            }
            // Method is set on the helper and also recorded as a tag helper attribute, so the
            // rendered form keeps method="post".
            formTagHelper.Method = (string)PostMethodAttribute.Value;
            executionContext.AddTagHelperAttribute(PostMethodAttribute);
            // The action is added as a plain HTML attribute holding the URL already resolved by
            // Url.Action, so the form helper passes it through instead of computing its own.
            BeginAddHtmlAttributeValues(executionContext, "action", 1, HtmlAttributeValueStyle.DoubleQuotes);
            AddHtmlAttributeValue("", actionOffset, action, actionOffset, actionLength, false);
            EndAddHtmlAttributeValues(executionContext);
            await RunTagHelpersAsync();
        }

        /// <summary>
        /// Always renders two options, ON (true) and OFF (false), and marks exactly one as
        /// selected, because the second option receives !enabled.
        /// </summary>
        private async Task RenderOnOffOptionsAsync(bool enabled, string onId, string offId)
        {
            WriteLiteral("                        ");
            await RenderOptionAsync(onId, TrueValueAttribute, "ON", enabled);
            WriteLiteral("\r\n                        ");
            await RenderOptionAsync(offId, FalseValueAttribute, "OFF", !enabled);
            WriteLiteral("\r\n");
        }

        /// <summary>
        /// Opens an option scope whose body writes only the visible text. OptionTagHelper receives
        /// the same "true" or "false" string that the value attribute carries.
        /// </summary>
        private async Task RenderOptionAsync(string uniqueId, TagHelperAttribute valueAttribute, string text, bool selected)
        {
            executionContext = ScopeManager.Begin("option", TagMode.StartTagAndEndTag, uniqueId, () =>
            {
                WriteLiteral(text);
                return Task.CompletedTask;
            });
            optionTagHelper = CreateTagHelper<OptionTagHelper>();
            executionContext.Add(optionTagHelper);
            optionTagHelper.Value = (string)valueAttribute.Value;
            executionContext.AddTagHelperAttribute(valueAttribute);
            if (selected)
            {
                // Capturing an empty writing scope produces an empty string, and the Minimized
                // style then renders it as a bare selected attribute with no value.
                BeginWriteTagHelperAttribute();
                stringValueBuffer = EndWriteTagHelperAttribute();
                executionContext.AddHtmlAttribute("selected", Html.Raw(stringValueBuffer), HtmlAttributeValueStyle.Minimized);
            }
            await RunTagHelpersAsync();
        }

        /// <summary>
        /// Runs the helpers on the current context and fills the content from the body only when no
        /// helper has replaced it. Write must come before End, because End pops this scope and
        /// returns the enclosing context, or null at the top level.
        /// </summary>
        private async Task RunTagHelpersAsync()
        {
            await tagHelperRunner.RunAsync(executionContext);
            if (!executionContext.Output.IsContentModified)
            {
                await executionContext.SetOutputContentAsync();
            }
            Write(executionContext.Output);
            executionContext = ScopeManager.End();
        }
    }
}
#pragma warning restore 1591
