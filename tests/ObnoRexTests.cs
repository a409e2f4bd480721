/*
 * Tests ObnoRex. BusinessManage serves an HTTP API at apiModel.sendUrl and forwards crossing
 * requests to a coordinator stub listening at apiModel.requestUrl. The tests check the API
 * replies, how crossing points are granted and released, and that refused requests are repeated in
 * the background. The file also covers ConfigBiz, which stores one JSON file per type under
 * Config, and the WriteTxt logs, which must give up while a file is locked. ConnectedManager
 * serves as the HTTP client throughout. All tests share one fixture, and the coordinator keeps its
 * state between them, so each test uses its own AGV numbers and point codes.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using ObnoRex;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>
    /// 整个测试运行只能有一个 BusinessManage 占用 sendUrl 的端口，协调服务器替身也只起一个
    /// </summary>
    public class ObnoRexFixture : IDisposable
    {
        public readonly Coordinator Coordinator;
        public readonly BusinessManage Manage;

        public ObnoRexFixture()
        {
            Manage = new BusinessManage();
            // The coordinator is started on the URL the manager sends to, so the manager's
            // outgoing requests reach the stub.
            Coordinator = new Coordinator().Start(Manage.apiModel.requestUrl);
        }

        public void Dispose()
        {
            Coordinator.Stop();
        }
    }

    public class ConfigType
    {
        /// <summary>
        /// ConfigBiz names its file after the type, so each of these three types gets its own
        /// Config file.
        /// </summary>
        public string Name { get; set; }
        public int Count { get; set; }
    }

    public class NeverWrittenType
    {
    }

    public class FolderInTheWay
    {
    }

    public class ObnoRexTests : IClassFixture<ObnoRexFixture>
    {
        private readonly BusinessManage manage;
        private readonly Coordinator coordinator;
        private readonly ConnectedManager web = new ConnectedManager();

        public ObnoRexTests(ObnoRexFixture fixture)
        {
            manage = fixture.Manage;
            coordinator = fixture.Coordinator;
        }

        private ResponseModel SendPermission(string body)
        {
            // The reply is parsed as a ResponseModel so that the tests can check its code.
            return JsonConvert.DeserializeObject<ResponseModel>(web.PostForUrl(manage.apiModel.sendUrl + "api/sendpermission", body));
        }

        [Fact]
        public void GetAnswersTestApiWithId()
        {
            // The id from the query string is appended to the reply, and with no id the bare "test
            // Api" comes back.
            Assert.Equal("test Api42", web.GetUrl(manage.apiModel.sendUrl + "api/get?id=42"));
            Assert.Equal("test Api", web.GetUrl(manage.apiModel.sendUrl + "api/get"));
            // An unknown route comes back as the text "-2".
            Assert.Equal("-2", web.GetUrl(manage.apiModel.sendUrl + "api/none"));
        }

        [Fact]
        public void SendPermissionAcceptsKnownPointsOnly()
        {
            Assert.Equal(0, SendPermission(JsonConvert.SerializeObject(new SendModel { equipmentCode = "1", interchangePointCode = "280" })).code);
            Assert.Equal(0, SendPermission(JsonConvert.SerializeObject(new SendModel { equipmentCode = "1", interchangePointCode = "282" })).code);
            // A fresh GUID as equipment code makes sure the log text found below came from this
            // request.
            string equipment = Guid.NewGuid().ToString();
            Assert.Equal(-2, SendPermission(JsonConvert.SerializeObject(new SendModel { equipmentCode = equipment, interchangePointCode = "281" })).code);
            string log = Application.StartupPath + "\\log\\" + DateTime.Now.ToString("yyyyMMdd") + "\\插件日志\\api日志_.log";
            Assert.Contains(equipment, File.ReadAllText(log));
            // Text that is not JSON and a JSON object without the fields both get code -1.
            Assert.Equal(-1, SendPermission("not json").code);
            Assert.Equal(-1, SendPermission("{}").code);
        }

        [Fact]
        public void CrossingIsGrantedToOneAgvUntilItLeaves()
        {
            Assert.True(manage.RequestLeaved("101", "500"));
            // Asking again for a point it already holds is still granted to the same AGV.
            Assert.True(manage.RequestLeaved("101", "500"));
            Assert.False(manage.RequestLeaved("102", "500"));
            // An empty point code is refused.
            Assert.False(manage.RequestLeaved("102", ""));
            // Once AGV 101 reports leaving point 500, the point is free and AGV 102 is granted it.
            Assert.True(manage.ByLeaved("101", "500", "501"));
            Assert.True(manage.RequestLeaved("102", "500"));
        }

        [Fact]
        public void RequestIsRepeatedInBackgroundUntilGranted()
        {
            Assert.True(manage.RequestLeaved("201", "600"));
            // Request keeps asking in the background; the 1500 ms sleep keeps AGV 201 as holder
            // while some of those requests are refused.
            manage.Request("202", "600", new AgvState { agvid = 202, state = E_State.开始 });
            Thread.Sleep(1500);
            Assert.True(manage.ByLeaved("201", "600", "601"));
            // The loop polls the coordinator for up to 50 × 100 ms = 5 s until a background retry
            // is granted.
            for (int i = 0; i < 50 && coordinator.Holder("600") != "202"; i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal("202", coordinator.Holder("600"));
        }

        [Fact]
        public void ConfigIsWrittenAndReadBack()
        {
            ConfigBiz config = new ConfigBiz();
            Assert.True(config.WriteDb<ConfigType>(new ConfigType { Name = "路口", Count = 3 }));
            // ReadDb returns the stored JSON text, which is parsed back here.
            ConfigType read = JsonConvert.DeserializeObject<ConfigType>(config.ReadDb<ConfigType>());
            Assert.Equal("路口", read.Name);
            Assert.Equal(3, read.Count);
            File.Delete(AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "/Config/NeverWrittenType.json");
            // After the file is deleted, the test expects the first read to give null and the
            // second an empty string.
            Assert.Null(config.ReadDb<NeverWrittenType>());
            Assert.Equal("", config.ReadDb<NeverWrittenType>());
            // 文件的位置被一个目录占着，读写都一直失败
            Directory.CreateDirectory(AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "/Config/FolderInTheWay.json");
            Assert.False(config.WriteDb<FolderInTheWay>(new FolderInTheWay()));
            Assert.Null(config.ReadDb<FolderInTheWay>());
        }

        [Fact]
        public void LogWritesGiveUpWhileTheLogFileIsLocked()
        {
            string day = DateTime.Now.ToString("yyyyMMdd");
            // MONO_IOMAP 只映射文件路径、不映射目录检查，所以先建好映射后的日志目录
            Directory.CreateDirectory("c:/pathlog");
            Directory.CreateDirectory("c:/neclog/" + day);
            // This first write creates the plugin log directory and file, so they exist and can be
            // locked below.
            WriteTxt.SaveLog1("建立日志目录", "锁定日志");
            // The three paths match the three writers below one to one, by index.
            string[] files = { Application.StartupPath + "\\log\\" + day + "\\插件日志\\锁定日志_.log", "c:\\pathlog\\" + day + "_.log", "c:\\neclog\\" + day + "\\锁定日志_.log" };
            Action[] writes = { () => WriteTxt.SaveLog1("锁定时写入", "锁定日志"), () => WriteTxt.SaveLog2("锁定时写入"), () => WriteTxt.SaveLog3("锁定时写入", "锁定日志") };
            for (int i = 0; i < files.Length; i++)
            {
                // Each file is locked with FileShare.None while its writer runs, and the writer
                // must return without writing.
                using (new FileStream(files[i], FileMode.Append, FileAccess.Write, FileShare.None))
                {
                    writes[i]();
                }
                Assert.DoesNotContain("锁定时写入", File.ReadAllText(files[i]));
            }
        }

        [Fact]
        public void PostForUrlReportsEmptyUrlAndClosedPort()
        {
            // An empty URL gives "-1" and a refused connection on port 1 gives "-2", both returned
            // instead of thrown.
            Assert.Equal("-1", web.PostForUrl("", "{}"));
            Assert.Equal("-2", web.PostForUrl("http://127.0.0.1:1/", "{}"));
        }
    }
}
