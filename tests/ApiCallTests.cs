/*
 * Runs ApiCall against a local HttpListener that answers each request with the next scripted reply
 * and records method, path with query, content type and body. A small subclass exposes the
 * protected Post and Get calls, and counters record how often the token, membership-due and
 * old-token handlers run. Each test must script its replies before calling, since the listener
 * takes one reply per request. The tests check the request shape and how the client handles
 * success, token errors (2003), membership due (2005), other codes, non-JSON bodies, error
 * statuses and an unreachable server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SolneRo;
using Xunit;

public class ApiCallTests : IDisposable
{
    // Reaches ApiCall's protected calls, as the program's own subclass does.
    class Client : ApiCall
    {
        public Client(string url, Action tokenErr, Action userDue, Func<bool> oldToken) : base(url, tokenErr, userDue, oldToken) { }
        /// <summary>
        /// The test below shows that passing true stops the old-token check from being consulted on
        /// a 2005 reply, so an ApiException is thrown instead.
        /// </summary>
        public JObject PostParam(string path, ApiParam p, bool doubleTokenPost) => Post<JObject>(path, p, doubleTokenPost);
        public JObject PostParam(string path, ApiParam p) => Post<JObject>(path, p);
        public JObject Query(string path, ApiParam p) => Get<JObject>(path, p);
    }

    // Answers each request with the next scripted reply and records what it got.
    readonly HttpListener listener = new HttpListener();
    /// <summary>
    /// Dequeue on an empty queue throws inside the listener task, so a request with no scripted
    /// reply never gets an answer.
    /// </summary>
    readonly Queue<(int status, string body)> replies = new Queue<(int, string)>();
    /// <summary>
    /// The listener task and the test thread both use this list and the reply queue, so the
    /// listener takes both under the lock on got.
    /// </summary>
    readonly List<(string method, string url, string contentType, string body)> got = new List<(string, string, string, string)>();
    /// <summary>
    /// Each test instance gets its own port, because xUnit builds a new class instance for every
    /// test.
    /// </summary>
    readonly int port = FreePort();
    int tokenErrs, dues, oldTokenChecks;

    public ApiCallTests()
    {
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Serves requests on a background task for as long as the listener is listening, and
        // Dispose closes it.
        Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var c = await listener.GetContextAsync();
                // The whole body is read before replying, so the recorded body is exactly what the
                // client sent.
                var body = new StreamReader(c.Request.InputStream).ReadToEnd();
                (int status, string reply) r;
                lock (got)
                {
                    got.Add((c.Request.HttpMethod, c.Request.Url.PathAndQuery, c.Request.ContentType, body));
                    r = replies.Dequeue();
                }
                c.Response.StatusCode = r.status;
                var bytes = System.Text.Encoding.UTF8.GetBytes(r.reply);
                c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                c.Response.Close();
            }
        });
    }

    public void Dispose() => listener.Close();

    static int FreePort()
    {
        // Port 0 lets the OS choose a free port; the port is read and released at once, leaving it
        // free but unbound.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    void Script(params string[] bodies)
    {
        foreach (var b in bodies) replies.Enqueue((200, b));
    }

    /// <summary>
    /// The default address has no scheme, which is one of the forms the theory below accepts.
    /// oldToken fixes what the old-token check returns.
    /// </summary>
    Client Make(string url = null, Action tokenErr = null, bool oldToken = false) =>
        new Client(url ?? $"127.0.0.1:{port}", tokenErr ?? (() => tokenErrs++), () => dues++, () => { oldTokenChecks++; return oldToken; });

    static ApiParam Param() => new ApiParam { { "user", "张 三" }, { "pwd", "a&b=c" } };
    /// <summary>
    /// This is Param escaped by EscapeDataString: the space becomes %20, '&amp;' becomes %26, '='
    /// becomes %3D, and the Chinese characters become their UTF-8 bytes.
    /// </summary>
    const string Form = "user=%E5%BC%A0%20%E4%B8%89&pwd=a%26b%3Dc";
    const string TokenErr = "{\"code\":2003,\"msg\":\"token\",\"data\":\"\"}";
    const string Ok = "{\"code\":200,\"msg\":\"ok\",\"data\":{\"n\":1}}";

    [Theory]
    [InlineData("127.0.0.1:{0}")]
    [InlineData("http://127.0.0.1:{0}")]
    [InlineData("http://127.0.0.1:{0}/")]
    public void ServerAddressTakesEveryForm(string form)
    {
        Script(Ok);
        // All three address forms must give the same path, with no doubled or missing slash.
        Make(string.Format(form, port)).PostParam(FunctionAddress.memberTime.ToString(), Param());
        Assert.Equal("/memberTime", got[0].url);
    }

    [Fact]
    public void PostSendsTheFormAndReturnsTheWholeReply()
    {
        Script(Ok, Ok);
        var client = Make();
        var r = client.PostParam(FunctionAddress.login.ToString(), Param());
        Assert.Equal(JObject.Parse(Ok), r);
        Assert.Equal(("POST", "/login", "application/x-www-form-urlencoded", Form), (got[0].method, got[0].url, got[0].contentType, got[0].body));
        // The public overload sends the text as it is; its length is counted in UTF-8 bytes.
        Assert.Equal(1, (int)client.Post<JObject>("registration", "name=张三")["data"]["n"]);
        Assert.Equal("name=张三", got[1].body);
    }

    [Fact]
    public void TokenErrorRunsTheHandlerAndPostsAgain()
    {
        // Two token errors followed by Ok mean the handler runs twice and the same form is posted
        // three times.
        Script(TokenErr, TokenErr, Ok);
        Assert.Equal(200, (int)Make().PostParam("login", Param())["code"]);
        Assert.Equal(2, tokenErrs);
        Assert.Equal(3, got.Count);
        Assert.All(got, g => Assert.Equal(Form, g.body));

        Script(TokenErr);
        // When the handler throws, the call fails with a plain Exception and only one more request
        // is sent, so the total reaches 4.
        var e = Assert.Throws<Exception>(() => Make(tokenErr: () => throw new InvalidOperationException()).PostParam("login", Param()));
        Assert.Equal("Token刷新错误！", e.Message);
        Assert.Equal(4, got.Count);
    }

    [Fact]
    public void OldTokenOrMembershipDue()
    {
        const string due = "{\"code\":2005,\"msg\":\"会员已到期\",\"data\":\"\"}";
        // With the old-token check answering true, a 2005 reply is posted again and the due
        // handler is skipped. With the check answering false, the due handler runs and the server
        // message comes back as a KnownApiException.
        Script(due, Ok);
        Assert.Equal(200, (int)Make(oldToken: true).PostParam("login", Param())["code"]);
        Assert.Equal((2, 1, 0), (got.Count, oldTokenChecks, dues));

        Script(due);
        var known = Assert.Throws<KnownApiException>(() => Make().PostParam("login", Param()));
        Assert.Equal("会员已到期", known.Message);
        Assert.Equal((3, 2, 1), (got.Count, oldTokenChecks, dues));

        Script(due);
        var api = Assert.Throws<ApiException>(() => Make(oldToken: true).PostParam("login", Param(), true));
        Assert.Equal((2005, "会员已到期"), (api.Code, api.Message));
        Assert.Equal((4, 2, 1), (got.Count, oldTokenChecks, dues));
    }

    [Fact]
    public void ServerErrorsAreReported()
    {
        // The first reply is an unhandled code, giving an ApiException that keeps code, msg and
        // data. The second is not JSON, giving an Exception whose message ends with the body.
        Script("{\"code\":4001,\"msg\":\"余额不足\",\"data\":\"12\"}", "<html>busy</html>");
        var api = Assert.Throws<ApiException>(() => Make().PostParam("rechargeCode", Param()));
        Assert.Equal((4001, "余额不足", "12"), (api.Code, api.Message, api.ServerData));
        var e = Assert.Throws<Exception>(() => Make().PostParam("rechargeCode", Param()));
        Assert.Equal("服务器返回数据格式错误！<html>busy</html>", e.Message);
        Assert.Equal((0, 0), (tokenErrs, dues));
    }

    [Fact]
    public void QuerySendsTheValuesAndReturnsAnyCode()
    {
        // Get returns the reply whatever its code, so a 2003 reply comes back without the token
        // handler running.
        Script(TokenErr);
        Assert.Equal(2003, (int)Make().Query("historyPlan", Param())["code"]);
        Assert.Equal(("GET", "/historyPlan?" + Form), (got[0].method, got[0].url));
        Assert.Equal(0, tokenErrs);

        replies.Enqueue((500, Ok));
        var e = Assert.Throws<KnownApiException>(() => Make().Query("historyPlan", Param()));
        Assert.Equal("", e.Message);
    }

    [Fact]
    public void UnreachableServerIsANetworkFailure()
    {
        // A fresh free port has no listener, so the connection fails.
        var e = Assert.Throws<KnownApiException>(() => Make($"127.0.0.1:{FreePort()}").PostParam("login", Param()));
        Assert.Equal("服务器访问失败，请检查网络链接！", e.Message);

        // An error status is a network failure too, and the client lets its connection go.
        replies.Enqueue((500, Ok));
        e = Assert.Throws<KnownApiException>(() => Make().PostParam("login", Param()));
        Assert.Equal("服务器访问失败，请检查网络链接！", e.Message);
        // Waits up to two seconds for every connection to the listener's port to leave the
        // Established and CloseWait states.
        Assert.True(SpinWait.SpinUntil(() => !IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
            .Any(c => c.RemoteEndPoint.Port == port && (c.State == TcpState.Established || c.State == TcpState.CloseWait)), 2000));
    }
}
