using System;
using Welbetor.LS.ICM.Model.Models;

namespace Welbetor.LS.ICM.CoreEngine
{
    /// <summary>
    /// CoreEngineの種類
    /// </summary>
    public enum CoreEngineType
    {
        /// <summary>
        /// 最もオーソドックスなタイプ。アプリケーションと同じプロセス上で実行される。
        /// </summary>
        Local,
        /// <summary>
        /// CoreEngineのサーバー側。
        /// </summary>
        Service_Server,
        /// <summary>
        /// CoreEngineのクライアント側。サーバー側のCoreEngineと接続する。
        /// </summary>
        Service_Client
    }

    /// <summary>
    /// Clientタイプのデバイスのために特別に処理を行うためのCoreEngine。<br></br>
    /// 使用するデバイスを測定した後は、Clientの設定を解除しなければならない。
    /// </summary>
    public interface IClientCoreEngine : ICoreEngine
    {
        /// <summary>
        /// Clientタイプの測定をする時に呼ぶ
        /// </summary>
        void SetCommunicationMethod();

        /// <summary>
        /// Clientタイプの測定を終了した時に呼ぶ
        /// </summary>
        void ResetCommunicationMethod();
    }
    /// <summary>
    /// デバイスに対して実際に測定を行うクラスのインターフェースです。<br></br>
    /// <br></br>
    /// CoreEngineにはいくつかの種類があり、<br></br>
    /// 最もオーソドックスなLocalタイプ、<br></br>
    /// サービスを提供するタイプのService_Client, Service_Serverがあります。
    /// </summary>
    public interface ICoreEngine : IDisposable
    {
        /// <summary>
        /// CoreEngineの種類を返す
        /// </summary>
        CoreEngineType EngineType { get; }

        /// <summary>
        /// CoreEngineが使用するAppModelを指定する。
        /// </summary>
        AppModel AppModel { get; set; }

        /// <summary>
        /// モジュールを初期化する
        /// </summary>
        /// <returns></returns>
        bool InitializeModule();
    }
}
