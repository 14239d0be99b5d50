#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line default
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    #line hidden
    #nullable restore
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/VideoConference/Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_VideoConference_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    #nullable disable
    {
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private string __tagHelperStringValueBuffer;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        private global::Microsoft.AspNetCore.Mvc.Razor.TagHelpers.UrlResolutionTagHelper __Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.ScriptTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper;
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("src", "~/js/video-conference.js", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            #nullable restore
#line (1,2)-(2,1) "Views/VideoConference/Index.cshtml"
 
    var conferenceId = (string)ViewData["ConferenceId"];

#line default
#line hidden
#nullable disable
            WriteLiteral("<main class=\"conference\" id=\"conference\" data-id=\"");
            #nullable restore
#line (8,63)-(8,77) "Views/VideoConference/Index.cshtml"
Write(conferenceId);

#line default
#line hidden
#nullable disable
            WriteLiteral("\" data-ice-url=\"");
            #nullable restore
#line (8,90)-(8,153) "Views/VideoConference/Index.cshtml"
Write(Url.Action("Ice", "VideoConference", new { id = conferenceId }));

#line default
#line hidden
#nullable disable
            WriteLiteral("\" data-signed-in=\"");
            #nullable restore
#line (9,20)-(9,78) "Views/VideoConference/Index.cshtml"
Write(Dravilor.Workspace.SessionManagement.IsLoggedIn(Context).ToString().ToLowerInvariant());

#line default
#line hidden
#nullable disable
            WriteLiteral("\">\r\n    <header class=\"conference-header\">\r\n        <div><h1>Video conference</h1><p>Share this link to invite anyone. The conference ends when everyone leaves.</p></div>\r\n        <div class=\"conference-invite\"><label for=\"inviteLink\">Invitation link</label><div class=\"input-group\"><input id=\"inviteLink\" class=\"form-control\" readonly");
            BeginWriteAttribute("value", " value=\"", 578, "\"", 661, 1);
            #nullable restore
#line (13,858)-(13,941) "Views/VideoConference/Index.cshtml"
WriteAttributeValue("", 586, Url.Action("Index", "VideoConference", new { id = conferenceId }, Context.Request.Scheme), 586, 75, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" /><button id=\"copyLink\" class=\"btn btn-outline-light\" type=\"button\" aria-label=\"Copy invitation link\" title=\"Copy invitation link\"><i class=\"bi bi-clipboard\" aria-hidden=\"true\"></i></button></div></div>\r\n    </header>\r\n    <div id=\"conferenceError\" class=\"alert alert-danger\" role=\"alert\" hidden></div>\r\n    <div id=\"conferenceStatus\" class=\"alert alert-warning\" role=\"status\" hidden></div>\r\n    <section id=\"joinPanel\" class=\"conference-join\" aria-labelledby=\"joinTitle\">\r\n        <h2 id=\"joinTitle\">Join conference</h2>\r\n");
            #nullable restore
#line (18,14)-(23,9) "Views/VideoConference/Index.cshtml"
            if (!Dravilor.Workspace.SessionManagement.IsLoggedIn(Context))
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("            <label for=\"guestName\">Your name</label>\r\n            <input id=\"guestName\" class=\"form-control mb-3\" maxlength=\"80\" autocomplete=\"name\" required placeholder=\"Enter your name\" />\r\n");
            #nullable restore
#line 23 "Views/VideoConference/Index.cshtml"
            }

#line default
#line hidden
#nullable disable
            WriteLiteral("        <p>Joining will request microphone access. Camera and screen sharing are optional.</p>\r\n        <button id=\"joinConference\" class=\"btn btn-primary\" type=\"button\">Join conference</button>\r\n        <div id=\"returnToDashboard\" class=\"conference-return\" hidden>\r\n            <a class=\"btn btn-outline-light\"");
            BeginWriteAttribute("href", " href=\"", 1748, "\"", 1840, 1);
            #nullable restore
#line (27,38)-(27,157) "Views/VideoConference/Index.cshtml"
WriteAttributeValue("", 1755, Dravilor.Workspace.SessionManagement.IsLoggedIn(Context) ? Url.Action("Overview", "App") : Url.Action("Index", "Home"), 1755, 85, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral("><i class=\"bi bi-arrow-left\" aria-hidden=\"true\"></i> ");
            #nullable restore
#line (28,131)-(28,215) "Views/VideoConference/Index.cshtml"
Write(Dravilor.Workspace.SessionManagement.IsLoggedIn(Context) ? "Back to dashboard" : "Back to home");

#line default
#line hidden
#nullable disable
            WriteLiteral("</a>\r\n        </div>\r\n    </section>\r\n    <div id=\"conferenceSession\" hidden>\r\n        <div class=\"conference-layout\">\r\n            <section class=\"conference-stage\" aria-label=\"Video participants\">\r\n                <div id=\"videoGrid\" class=\"conference-grid\"><div class=\"conference-tile\"><video id=\"localVideo\" autoplay playsinline muted></video><span>You</span></div></div>\r\n                <div id=\"featuredScreen\" class=\"conference-featured\" hidden><h2 id=\"featuredTitle\">Screen sharing</h2><div class=\"conference-tile\"><video id=\"localScreen\" autoplay playsinline muted hidden></video><video id=\"remoteScreen\" autoplay playsinline muted hidden></video></div></div>\r\n            </section>\r\n            <aside class=\"conference-participants\" aria-labelledby=\"participantsTitle\"><h2 id=\"participantsTitle\">Participants (<span id=\"participantCount\">0</span>)</h2><ul id=\"participantList\"></ul></aside>\r\n        </div>\r\n        <footer class=\"conference-toolbar\" aria-label=\"Conference controls\">\r\n            <div class=\"c");
            WriteLiteral(@"onference-controls"">
                <button id=""toggleMute"" type=""button"" class=""btn btn-danger"" aria-label=""Unmute"" title=""Unmute"" aria-pressed=""true""><i class=""bi bi-mic-mute-fill"" aria-hidden=""true""></i></button>
                <button id=""toggleCamera"" type=""button"" class=""btn btn-outline-light"" aria-label=""Turn camera on"" title=""Turn camera on"" aria-pressed=""false""><i class=""bi bi-camera-video-off"" aria-hidden=""true""></i></button>
                <button id=""toggleScreen"" type=""button"" class=""btn btn-outline-light"" aria-label=""Share screen"" title=""Share screen"" aria-pressed=""false""><i class=""bi bi-display"" aria-hidden=""true""></i></button>
                <button id=""leaveConference"" type=""button"" class=""btn btn-outline-danger"" aria-label=""Leave conference"" title=""Leave conference""><i class=""bi bi-box-arrow-right"" aria-hidden=""true""></i></button>
            </div>
            <div class=""conference-devices"">
                <label for=""conferenceMicrophone"">Microphone <select id=""conferenceMicro");
            WriteLiteral(@"phone"" class=""form-select""></select></label>
                <label for=""conferenceSpeaker"">Speaker <select id=""conferenceSpeaker"" class=""form-select""></select></label>
                <label for=""conferenceCamera"">Camera <select id=""conferenceCamera"" class=""form-select""></select></label>
            </div>
        </footer>
    </div>
</main>
");
            DefineSection("Scripts", async() => {
                WriteLiteral("\r\n    ");
                __tagHelperExecutionContext = __tagHelperScopeManager.Begin("script", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "496ba303c999a9a231d9b5b7c468809bb6d05c0771e57913e07138aac1d282f410976", async() => {
                }
                );
                __Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.Razor.TagHelpers.UrlResolutionTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_Razor_TagHelpers_UrlResolutionTagHelper);
                __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.ScriptTagHelper>();
                __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper);
                __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.Src = (string)__tagHelperAttribute_0.Value;
                __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
                __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.AppendVersion = 
#nullable restore
#line (41,58)-(41,62) "Views/VideoConference/Index.cshtml"
true

#line default
#line hidden
#nullable disable
                ;
                __tagHelperExecutionContext.AddTagHelperAttribute("asp-append-version", __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.AppendVersion, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
                await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
                if (!__tagHelperExecutionContext.Output.IsContentModified)
                {
                    await __tagHelperExecutionContext.SetOutputContentAsync();
                }
                Write(__tagHelperExecutionContext.Output);
                __tagHelperExecutionContext = __tagHelperScopeManager.End();
                WriteLiteral("\r\n");
            }
            );
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<dynamic> Html { get; private set; }
    }
}
#pragma warning restore 1591
