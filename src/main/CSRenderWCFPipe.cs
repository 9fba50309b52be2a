using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;
using CSRender;
using System.Linq;
using System.Management;
using System.Runtime.Serialization;
using UtHash = CSRender.UtHash;

namespace xChangeWCFPipeGEN {
public class SVR_T {
   private object _service;            //インスタンス
   private Type _baseIf;          //OEMシリアルインタフェース.
   private ServiceHost _serviceHost;   //WCFでサービス(プロセス連携API)動作ホスト.
   /// <summary>
   /// GetInterfaces also lists inherited interfaces, but the match is by exact Type equality. If
   /// obj does not implement baseIf, the error is logged and null is returned, so callers must
   /// check for null.
   /// </summary>
   public static SVR_T makeSVR(Type baseIf, object obj, string pipeName = "PDFormstudioESorGS", string pipeAddress="SubModuleAddress") {
      //!object内のinterfaceリストから,と型を含んでいるか確認
      Type oemType = obj.GetType();
      if(!oemType.GetInterfaces().Any(t=>t==baseIf)) {
         Console.WriteLine("Error:'" + oemType.FullName + "' have not the interface '" + baseIf.FullName + "'");
         return null;
      }
      return new SVR_T(baseIf, obj, pipeName, pipeAddress);
   }
   /// <summary>
   /// Clears the instance reference, then closes the host, after which clients can no longer reach
   /// the endpoint.
   /// </summary>
   public void Close() {
      RenderPDF.echo("Close Service:" + (_service != null) + "," + (_serviceHost != null));
      _service = null;
      _serviceHost.Close();
   }
   private SVR_T() { // ctorは不使用
   }
   /// <summary>
   /// Passing an object rather than a type to ServiceHost makes it a singleton host, which needs
   /// InstanceContextMode.Single, as XData declares. Failures in AddServiceEndpoint or Open are
   /// only written to the console. The object is still built, and its host may not be open.
   /// </summary>
   private SVR_T(Type baseIf, object oInstance, string pipeName, string pipeAddress) {
         string addressBase = "net.pipe://localhost/" + pipeName;
         _baseIf = baseIf;
         _service = oInstance;
         _serviceHost = new ServiceHost(_service, new Uri(addressBase));
         try {
            //!"net.pipe://localhost/~/SomeName"でどのUserかの指定ができる?!らしい。
            //公式ではClose()を指示されている
            //!プロセスが消えても再起動すれば使用することが可能。
            _serviceHost.AddServiceEndpoint(_baseIf, new NetNamedPipeBinding(), pipeAddress);
            _serviceHost.Open();
         } catch (AddressAlreadyInUseException) {
            Console.WriteLine("既にサービスは起動しています。");
         } catch (Exception e) {
            Console.WriteLine(e.ToString());
         }
   }
}
public class CLT_T {
//CLIENT
   public CLT_T() { }    // ctorは不使用
   /// <summary>
   /// Ti should be the same contract interface that the server registered as baseIf. The factory is
   /// not kept, and only the proxy is returned.
   /// </summary>
   public static Ti makeCLT<Ti>(string pipeName="PDFormstudioESorGS", string pipeAddress = "SubModuleAddress") {
      //ホスト名は常にlocalhost
      string address = "net.pipe://localhost/"+pipeName+"/"+pipeAddress;
      var chanF = new ChannelFactory<Ti>(new NetNamedPipeBinding(), new EndpointAddress(address));
      return chanF.CreateChannel();
   }
}
}

namespace xChangeWCFPipe {
//共通使用interface
   //共通データ

   [DataContract]                                        //DataContractはUserClassを転送可能オブジェクトにする。Serializable()より新しい手段。
   public class DataContainer{
      [DataMember] public CSRenderMain.ParamData pm;          //共通データの例１
      [DataMember] public UtHash.HashData hdata;          //共通データの例１
   }
   [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
   //              同時に複数のリクエストを処理可能
                ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
   public class XData : IXData {                       //エントリポイント
      private int _progress=0;
      private readonly object LockObj = new object();  //多重接続された場合を想定するマルチスレッドの排他参照
      private string _msg = "init msg";
      public delegate void callFunc();
      /// <summary>
      /// Must be assigned before Execute is called, because Execute invokes it without a null
      /// check.
      /// </summary>
      public callFunc callDelegate;
      private DataContainer _dc = new DataContainer();      //共通データの例１

      public XData(){
         // pm starts with the ParamData defaults, so GetParam returns an object before any
         // SetParam call, while hdata stays null until SetHashData.
         _dc.pm = new CSRenderMain.ParamData();
      }

      /// <summary>
      /// The delegate runs while holding LockObj, so every other call on this instance waits until
      /// it returns.
      /// </summary>
      public void Execute() {
         lock (LockObj) {
            callDelegate();
         }
      }
      public bool SetMessage(string msg) {
         lock (LockObj) {
            Console.WriteLine("SVR:called setMessage(" + msg + ") from CLT");
            _msg = msg;
         }
         return true;
      }

      public bool SetProgress(int per) {
         lock (LockObj) {   //誰かが実行中はブロックされる
            Console.WriteLine("SVR:called setProgress("+per+") from CLT");
            _progress= per;
         }
         return true;
      }
      public void SetHashData(UtHash.HashData h) {
         lock (LockObj) {
            _dc.hdata = h;
         }
      }
      public CSRender.UtHash.HashData GetHashData() {
         lock (LockObj) {
            return _dc.hdata;
         }
      }
      public CSRenderMain.ParamData GetParam() {
         lock (LockObj) {
            return _dc.pm;
         }
      }
      public void SetParam(CSRenderMain.ParamData pm) {    //他仕様の例
         lock (LockObj) {
            //!画像出力の時間がかかるなら、浅いコピーにして（所有権を配送先に移動）
            //返却処理だけロックして、非ロック区間を長くするのが良い
            _dc.pm = pm;
         }
      }
   }
}
namespace CSRenderMain {
   [DataContract]                                        //DataContractはUserClassを転送可能オブジェクトにする。Serializable()より新しい手段。
   public class ParamData {                                   //他仕様の例
      [DataMember] public bool bHash=false;
      [DataMember] public bool bMkHash=false;
      [DataMember] public bool bFC=false;
      [DataMember] public string pdfPath="";
      [DataMember] public string pdfPathRef="";
      [DataMember] public string outuptImageDir = "";
      [DataMember] public string dpi = "72.0";
      [DataMember] public int para = 4;
      [DataMember] public int paraPage = 4;
      [DataMember] public string boxSelect = "Crop";
      [DataMember] public string pageRange = "1-*";
      [DataMember] public string mode = "page";
      [DataMember] public string imageType = "JPG";
      [DataMember] public string jpegQ = "91";
      [DataMember] public string resultPath= "";
      [DataMember] public bool bPDFium = true;
      [DataMember] public bool bExeSepa=true;
      /// <summary>
      /// Has no initializer, so it starts as null, unlike the other strings, which start as "".
      /// </summary>
      [DataMember] public string subExe;
      [DataMember] public bool bVerbose=false;
      /// <summary>
      /// Every field is a bool, an int or an immutable string, so the clone shares nothing that
      /// later changes on the original could alter.
      /// </summary>
      public ParamData Clone() {//浅いコピー
         return (ParamData)this.MemberwiseClone();
      }
   }
}
