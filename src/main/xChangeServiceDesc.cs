/*
 * WCF service contract letting a caller start work, report messages and progress, and exchange
 * input hash data and parameters.
 */
using System.ServiceModel;

namespace xChangeWCFPipe
{
    [ServiceContract]
    public interface IXData
    {
        /// <summary>
        /// One-way: the caller gets no reply and does not wait for Execute to finish.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void Execute();

        [OperationContract]
        bool SetMessage(string msg);

        [OperationContract]
        bool SetProgress(int per);

        //入力データのハッシュを集計（同一入力のキャッシュの判定用）
        [OperationContract]
        CSRender.UtHash.HashData GetHashData();

        //前キャッシュのハッシュの保存
        [OperationContract]
        void SetHashData(CSRender.UtHash.HashData d);

        //パラメータファイルを読み出す
        [OperationContract]
        CSRenderMain.ParamData GetParam();

        //パラメータを設定する
        [OperationContract]
        void SetParam(CSRenderMain.ParamData pm);
    }
}
