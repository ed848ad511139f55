/*
 * Opens a WCF client channel for contract T at Address and keeps retrying until the server end
 * answers. Connect builds a binding from BindingMode and a channel through ChannelFactory<T>, then
 * loops. Each Open that fails with EndpointNotFoundException aborts that channel and starts over
 * with a new binding and channel. The opened proxy and the binding's receive timeout go back
 * through the ref parameters.
 */
using System;
using System.Threading;

using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Welbetor.LS.ICM.Util.Service
{
    /// <summary>
    /// CLIとサーバの接続を実現するあたらしいクラス
    /// </summary>
    /// <typeparam name="T">インターフェース</typeparam>
    public class Connector<T>
        where T : class
    {
        /// <summary>
        /// アドレス
        /// </summary>
        public String Address { get; set; }


        /// <summary>
        /// バインド方式
        /// </summary>
        public BindingCreator.BindingMode BindingMode { get; set; }

        /// <summary>
        /// サーバへの接続を行う
        /// </summary>
        /// <param name="proxy">CLIとCDEの通信Interface</param>
        /// <param name="receivetimeout">受信のタイムアウト時間</param>
        public void Connect(ref T proxy, ref TimeSpan receivetimeout)
        {
            Binding baseBinding = BindingCreator.CreateBinding(BindingMode);
            proxy = ChannelFactory<T>.CreateChannel(baseBinding, new EndpointAddress(Address));
            ICommunicationObject iCom = proxy as ICommunicationObject;

            // There is no retry limit or overall timeout; the loop ends only when Open succeeds,
            // or when it throws something other than EndpointNotFoundException, which propagates
            // to the caller.
            while (!iCom.State.Equals(CommunicationState.Opened))
            {
                if (!iCom.State.Equals(CommunicationState.Opening))
                {
                    iCom = proxy as ICommunicationObject;
                    try
                    {
                        iCom.Open();
                    }
                    catch (EndpointNotFoundException)
                    {
                        // 通信失敗・通信のInterval時間が少なすぎるため、通信相手が準備に時間がかかっている
                        iCom.Abort();
                        baseBinding = BindingCreator.CreateBinding(BindingMode);
                        proxy = ChannelFactory<T>.CreateChannel(baseBinding, new EndpointAddress(Address));
                        iCom = proxy as ICommunicationObject;
                    }
                }
                // The thread pauses 1 ms between attempts.
                Thread.Sleep(1);
            }

            // baseBinding is the binding of the channel that finally opened, so the reported
            // timeout matches the live proxy.
            receivetimeout = baseBinding.ReceiveTimeout;
        }
    }
}
