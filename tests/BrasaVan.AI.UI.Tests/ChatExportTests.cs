/*
 * Runs AIChatViewModel's HTML export and reads the single exported page from the temp folder.
 * TestHome points the temp folder at a fresh directory for each run, so Assert.Single finds only
 * this file.
 */
using BrasaVan.AI.UI.ViewModels;
using Xunit;

namespace BrasaVan.AI.UI.Tests;

public class ChatExportTests
{
    [Fact]
    public void ExportToHtml_FillsTheEmbeddedPageWithTheConversation()
    {
        var vm = new AIChatViewModel();
        // "</script>" in a message must reach the page escaped as <\/script>, so it cannot end the
        // embedded script early.
        vm.Messages.Add(new ChatMessage { Role = "user", Text = "Compare </script> slabs" });
        vm.Messages.Add(new ChatMessage { Role = "assistant", Text = "**Slab A** wins." });

        try { vm.ExportToHtmlCommand.Execute(null); }
        catch (System.ComponentModel.Win32Exception) { } // nothing here opens .html files

        var html = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.GetTempPath(), "BrasaVan_Chat_*.html")));
        Assert.Contains("<title>BrasaVan AI ( Conversation )</title>", html);
        Assert.Contains("<div class=\"export-header\">", html);
        // Messages are replayed into the page through window.appendMessage.
        Assert.Contains("EXPORTED_MESSAGES.forEach(m => window.appendMessage(m.role, m.text));", html);
        Assert.Contains("Compare <\\/script> slabs", html);
        // The exported page must not reference the chrome.webview bridge.
        Assert.DoesNotContain("chrome.webview", html);
    }
}
