/*
 * Sends form POSTs and plain GETs to a server whose base URL the constructor normalizes, and turns
 * the JSON replies into typed objects. Post<T> reads the reply's "code" field. On 200 it
 * deserializes the reply into T. On 2003 it runs the token-error callback and resends. On 2005 it
 * asks the old-token check whether to resend, or runs the user-due callback and throws. Any other
 * code becomes an ApiException. Network failures in either transport method become
 * KnownApiException, and Get<T> deserializes without looking at any code.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolneRo
{
    //服务器的Controller目录
    public enum FunctionAddress
    {
        login = 0,                  //登录
        registration,               //注册
        changePassword, //修改密码
        advertisement,  //轮播广告    
        softad,         //广告信息
        version,        //软件版本
        mainFrom,       //主界面数据获取
        historyTicket,  //历史订单
        historyPlan,    //历史方案
        chart,          //图表方案中一期号码
        memberTime,     //会员过期时间
        rechargeCode,   //自助充值
        buyRechangeCode,//购买充值卡
        returnIntegral, //积分转账
        maxCoupling,     //最大偶数
        getUserSign,
        signScore,
        scoreExDate,
        scoreExplain,
        selectScoreEx,
        amountExDate,
        amountExplain,
        selectAccountEx,
        giveScore,
        checktokens,
        luckyNum,  //幸运号码
        luckyExScore,
        numScoreLucky,
    }
    public class ApiCall
    {

        /// <summary>
        /// Base address, always ending in '/', so callers pass relative paths without a leading
        /// slash.
        /// </summary>
        private string ServerUrl;
        private Action TokenErrHandle;
        private Action UserDueHandle;
        private Func<bool> CheckTokenForOldToken;
        /// <summary>
        /// In milliseconds: 20000 means each POST waits up to 20 seconds.
        /// </summary>
        private int timeout = 20000;//服务器连接等待时间。

        public ApiCall(string serverUrl, Action TokenErrHandle, Action userDueHandle, Func<bool> checkTokenForOldToken)
        {
            if (!serverUrl.StartsWith("http://") && !serverUrl.StartsWith("https://"))
            {
                this.ServerUrl = "http://" + serverUrl;
            }
            else
            {
                this.ServerUrl = serverUrl;
            }
            if (this.ServerUrl.Last() != '/')
            {
                this.ServerUrl = this.ServerUrl + "/";
            }

            this.TokenErrHandle = TokenErrHandle;
            this.UserDueHandle = userDueHandle;
            this.CheckTokenForOldToken = checkTokenForOldToken;
        }

        //path 服务器相对路径 postData 要提交的内容 返回Json对象
        protected T Get<T>(string path, ApiParam postData)
        {
            // The query text is appended straight to the path, with nothing added between them.
            return Get<T>(path + postData.GetString());
        }
        protected T Get<T>(string path)
        {
            // No "code" check happens here, so T must match the raw reply.
            return JsonConvert.DeserializeObject<T>(Get(path));
        }

        protected T Post<T>(string path, ApiParam postData)
        {
            return Post<T>(path, postData.PostString(), false);
        }
        protected T Post<T>(string path, ApiParam postData, bool doubleTokenPost = false)
        {
            return Post<T>(path, postData.PostString(), doubleTokenPost);
        }
        public T Post<T>(string path, string postData, bool doubleTokenPost = false)
        {
            string t = Post(path, postData);
            JObject o;
            try
            {
                o = JObject.Parse(t);//把JSON转化为JObject对象
            }
            catch (Exception)
            {
                throw new Exception("服务器返回数据格式错误！" + t);
            }
            //获取JSON中的某个数据code！
            if (o["code"].ToString() == "200")
            {
                // The whole reply is deserialized, not just its data, so T must model the full
                // envelope with code, msg and data.
                T result;
                try
                {
                    result = JsonConvert.DeserializeObject<T>(t);
                }
                catch (Exception)
                {
                    throw new Exception("服务器返回数据格式错误！" + t);
                }
                return result;
            }
            else if (o["code"].ToString() == "2003")
            {
                try
                {
                    // Only a throwing callback is reported, as a token refresh error; its result
                    // is not checked before the resend.
                    this.TokenErrHandle();
                }
                catch (Exception)
                {
                    throw new Exception("Token刷新错误！");
                }
                // The resend passes doubleTokenPost as false, so every further 2003 reply triggers
                // another refresh and another request.
                return Post<T>(path, postData, false);
            }
            else if (o["code"].ToString() == "2005")
            {
                // A caller that sets doubleTokenPost gets 2005 as a plain ApiException, without
                // the old-token check or the user-due callback.
                if (!doubleTokenPost)
                {
                    // True means the request is resent as is. False means the user-due callback
                    // runs first, then the server's msg is thrown as a known error.
                    if (this.CheckTokenForOldToken())
                    {
                        return Post<T>(path, postData, false);
                    }
                    else
                    {
                        this.UserDueHandle();
                        throw new KnownApiException(o["msg"].ToString());
                    }
                }
                else
                {
                    throw new ApiException(Convert.ToInt32(o["code"].ToString()), o["msg"].ToString(), o["data"].ToString());
                }
            }
            else
            {
                // Convert.ToInt32 throws FormatException if the code is not numeric.
                throw new ApiException(Convert.ToInt32(o["code"].ToString()), o["msg"].ToString(), o["data"].ToString());
            }
        }
        /// <summary>
        /// Sends a url-encoded form body and returns the raw response text. ContentLength uses the
        /// UTF-8 byte count, which matches what the default StreamWriter writes.
        /// </summary>
        private string Post(string path, string postData)
        {
            //向服务器发送请求
            WebRequest request = WebRequest.Create(ServerUrl + path);
            //Post表示向服务器发送Post请求。
            request.Method = "Post";
            request.ContentType = "application/x-www-form-urlencoded";//表示向服务器发送的数据编码是什么,告诉服务器用什么方式编码
            request.ContentLength = Encoding.UTF8.GetBytes(postData).Length;//表示向服务器发送数据的长度
            request.Timeout = timeout;//设置服务器等待时间
            //向服务器的Post请求发送数据
            Stream requestStream;
            try
            {
                //获取请求的指定服务器数据流
                requestStream = request.GetRequestStream();
            }
            catch (Exception)
            {
                throw new KnownApiException("服务器访问失败，请检查网络链接！");
            }
            StreamWriter streamWriter = new StreamWriter(requestStream);
            //把数据写入请求的数据流中，完成Post请求
            streamWriter.Write(postData);
            streamWriter.Flush();
            //接受服务器发送来的响应
            WebResponse response = null;
            try
            {
                // HTTP error statuses also raise WebException here, so they get the same network
                // message as a dropped connection.
                response = request.GetResponse();//服务器没有发送数据时获取会发生错误，服务器无法连接
            }
            catch (Exception e)
            {
                (e as WebException)?.Response?.Dispose();
                streamWriter.Dispose();
                throw new KnownApiException("服务器访问失败，请检查网络链接！");
            }
            //获取响应数据流
            Stream responseStream = response.GetResponseStream();
            StreamReader streamReader = new StreamReader(responseStream, Encoding.UTF8);
            String responseString = streamReader.ReadToEnd();

            streamWriter.Dispose();
            streamWriter.Close();
            streamReader.Dispose();
            streamReader.Close();
            responseStream.Dispose();
            responseStream.Close();
            return responseString;
        }
        private String Get(string path)
        {
            try
            {
                WebClient objWebClient = new WebClient();
                Stream responseStream = objWebClient.OpenRead(ServerUrl + path);
                StreamReader streamReader = new StreamReader(responseStream, Encoding.UTF8);
                string result = streamReader.ReadToEnd();
                streamReader.Close();
                responseStream.Close();
                return result;
            }
            catch (Exception)
            {
                // Every failure, whether connecting, reading or a bad status, is reported with an
                // empty message.
                throw new KnownApiException("");
            }
        }
    }

}
