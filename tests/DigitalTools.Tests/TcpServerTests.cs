using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DigitalTools;
using Xunit;

namespace DigitalTools.Tests
{
    public class TcpServerTests
    {
        static bool Within(int Milliseconds, Func<bool> Condition)
        {
            for (int Waited = 0; !Condition() && Waited < Milliseconds; Waited += 20)
                Thread.Sleep(20);
            return Condition();
        }

        [Fact]
        public void FramesAreTakenWholeWhenMergedOrSplitAndTheDeviceGoesWhenItCloses()
        {
            TcpListener Free = new TcpListener(IPAddress.Loopback, 0);
            Free.Start();
            int Port = ((IPEndPoint)Free.LocalEndpoint).Port;
            Free.Stop();
            TcpServer Server = new TcpServer();
            Assert.True(Server.OpenServer(Port));
            List<byte[]> Replies = new List<byte[]>();
            Server.CustomerConfigEvent = (Order, DataBuf) => { lock (Replies) Replies.Add(DataBuf); };

            // ToolsSkill 7,1,0,1,0 (xor E9), then ToolsSetNetInfoFeedback 0 (xor 83) twice
            byte[] Skill = { 0xFE, 0x3C, 41, 0, 5, 7, 1, 0, 1, 0, 0xE9, 0x03 };
            byte[] Feedback = { 0xFE, 0x3C, 64, 0, 1, 0, 0x83, 0x03 };
            TcpClient Device = new TcpClient();
            Device.Connect(IPAddress.Loopback, Port);
            Assert.True(Within(2000, () => MainWindow.gDeviceListManage.Count == 1));
            NetworkStream Stream = Device.GetStream();
            byte[] Merged = Skill.Concat(Feedback).Concat(Feedback.Take(3)).ToArray();
            Stream.Write(Merged, 0, Merged.Length);
            Thread.Sleep(200);
            Stream.Write(Feedback, 3, Feedback.Length - 3);

            Assert.True(Within(2000, () => { lock (Replies) return Replies.Count == 2; }));
            Assert.All(Replies, r => Assert.Equal(Feedback, r));
            DeviceSkill Skills = MainWindow.gDeviceListManage[0].Skill;
            Assert.Equal(7, Skills.DeviceConfigGroup_1);
            Assert.True(Skills.SDCardBrowser && !Skills.CardManage && Skills.IPConfig);

            Device.Close();
            Assert.True(Within(2000, () => Server.dic_ClientSocket.Count == 0 && MainWindow.gDeviceListManage.Count == 0));
        }
    }
}
