/*
 * Checks that JobHistory keeps Add, Remove and Clear across instances reading the same file. It
 * also checks that a request's Html and Cookies are not written to that file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using ImageResolver.Models;
using ImageResolver.Services;
using Xunit;

namespace ImageResolver.Tests;

public class JobHistoryTests
{
    [Fact]
    public void ChangesSurviveANewHistoryAndPrivatePartsStayOffDisk()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "history.json");
        var history = new JobHistory(path);
        var first  = new JobRecord { Title = "First", Count = 1 };
        var second = new JobRecord { Title = "Second", Count = 3, RequestList = new RequestList
        {
            Url = "https://www.example.com/g", Html = "<html>secret-page</html>",
            Cookies = new List<Cookie> { new("session", "secret-cookie", "/", "example.com") },
        } };
        history.Add(first);
        history.Add(second);
        history.Add(new JobRecord { Title = "Third" });
        // Records[0] is Third, the newest, so removing it leaves Second and then First.
        history.Remove(history.Records[0]);

        var reread = new JobHistory(path);
        Assert.Equal(new[] { "Second", "First" }, new[] { reread.Records[0].Title, reread.Records[1].Title });
        Assert.Equal("https://www.example.com/g", reread.Records[0].RequestList.Url);
        var json = File.ReadAllText(path);
        // Both secret values sit only in the JsonIgnore Html and Cookies, so any "secret" in the
        // file would have to come from them.
        Assert.DoesNotContain("secret", json);

        reread.Clear();
        Assert.Empty(new JobHistory(path).Records);
    }
}
