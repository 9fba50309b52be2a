/*
 * Command-line entry point that renders PDF files or folders of PDFs to images, builds per-page
 * hash files (/MkHash) and compares a target against a reference (/FC) using those hashes. Main
 * parses switches into a ParamData, checks the paths and builds the render settings, then takes
 * one of four paths: a single file in process; a folder handled by child copies of this executable
 * in parallel; a folder compared after hashing both sides through child runs; or a folder handled
 * serially in process. A child started with /SubExe gets its parameters over a named pipe from the
 * parent and returns its hash data the same way. The process exit code is the last result value.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Messaging;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Text.RegularExpressions;
using System.Threading;
using System.Diagnostics;
using static System.Environment;
using RenderPDF = CSRender.RenderPDF;
using static CSRender.RenderPDF;
using UtHash = CSRender.UtHash;
using CSRender.UtHash;
using Ut;
using xChangeWCFPipe;
using xChangeWCFPipeGEN;


namespace CSRenderMain
{
    public class Program
    {
        /// <summary>
        /// Reads an embedded resource by its full manifest name. The name is matched exactly
        /// against the assembly's manifest names, and a stream is returned only when exactly one
        /// name matches; otherwise the result is null. The caller owns the returned stream and must
        /// dispose it.
        /// </summary>
        public static class ResData{
            //resPathはkikitori.KikitoriTool.RES.BaseHash.pdfのようにnamespace(rootはdefault namespace)で指定。なければ直下
            static public System.IO.Stream GetBaseHashPDF(string resName="CSRender.RES.BaseHash.pdf"){
                var myAssembly = Assembly.GetExecutingAssembly();
                var res= myAssembly.GetManifestResourceNames().Where((x)=>{
                    return x == resName;
                });
                if( res.Count() == 1 ){
                    return myAssembly.GetManifestResourceStream(res.First());
                }
                return null;
            }
        }

        /// <summary>
        /// Prints the short usage text with the executing assembly's name and version. It is called
        /// on argument errors, and also as the first part of the detailed help.
        /// </summary>
        static void DispHelpNoArg(){
            Assembly myAssemblyInfo = System.Reflection.Assembly.GetExecutingAssembly();
            System.Reflection.AssemblyName myAsmName = myAssemblyInfo.GetName();
            String appName = myAsmName.Name; Version appVersion = myAsmName.Version;
            Console.Write("\r\nVersion={0}\r\n{1} [/<Opts>] <PDFPath or PDFDir>          :Rendering(to JPEG,TIFF,...)\r\n{2} /MkHash [/<Opts>] <PDFPath or PDFDir>  :Make Imaged hash keys\r\n{3} /FC [/<Opts>] <TgtPDF Dir> <RefPDF Dir>:Compare files\r\n\r\nRender of PDF file.available 3 command mode:[Basic Rendering] [Make Hash command] [Compare command], and[Render Options]\r\n\tPDFの画像化は[Basic Rendering]。\r\n\t比較は/MkHash([Make Hash command]) 後に/FC([Compare command]) で高速実行できます。\r\nFor more information,see /H /? or /?\r\n",appVersion,appName,appName,appName);
        }        
        /// <summary>
        /// Prints the short usage and then the long description of every switch, built around the
        /// assembly name.
        /// </summary>
        static void DispHelpDetail(){
            Assembly myAssemblyInfo = System.Reflection.Assembly.GetExecutingAssembly();
            System.Reflection.AssemblyName myAsmName = myAssemblyInfo.GetName();
            String appName = myAsmName.Name;
            DispHelpNoArg();
            Console.Write("\r\n[Basic Rendering] 基本的なレンダリング\r\n\t"+appName+" [/<Render Options>] <PDFPath|PDFDir>\r\n\t/F <pdfPath|pdfDir> : pdfPath(pdfファイル名|ディレクトリ) /Fは省略可能\r\n\t/O|Output <output directory> : 出力ディレクトリ。\r\n        省略時はPDF指定の場合は同一階層の\".IMG\"フォルダ。\r\n        ディレクトリ指定の場合は\"<ディレクトリ名>.IMG\"、差分画像は\"<ディレクトリ名>.DiffImage\"。\r\n\r\n[Render Options] レンダリングオプション\r\n\t/D|Dpi <解像度> : 解像度指定 9 - 300dpi(default=72dpi)\r\n\t/JPG,/JPEG,/PNG,/TIF,/TIFF,/GIF,/BMP: Select one output format.(default=/JPG)\r\n\t/JPEGQ <quality>: Jpegの品質指定1-100(default=91)\r\n\r\n\t/P|Page <PageRange> : ページの範囲を指定する(省略時は全ページ)\r\n\t\t連続した範囲を指定する場合は、ハイフン（'-'）を用いる。終了側を省略すると最終pageまで。\r\n\t\t複数のページを指定する場合は、カンマ（','）を用いる\r\n\t\tEx. /P \"1,2,30-100\" //1,2pages and 30-100pages.\r\n\t[Unsupport] 未対応↓\r\n\t/L <input List text> : 入力PDFファイルリスト(*unsupport)\r\n\t/T  <tempPath> : テンポラリフォルダを指定（省略時は出力先フォルダと同じ(*unsupport no need)\r\n\t/OP <0|1> : オーバープリントのOn/Off (省略時は1)(*unsupport allways on[1])\r\n\t/U <0|1> : 同名上書き設定 0:上書きしない 1:上書き(*unsupport allways overwrite[1])\r\n\t/OFFSET <X> <Y> : ミリ単位でオフセットを指定する（省略時は共に0mm)(*unsupport)\r\n\t[Obs]/PDFium <0or1>: GoogoleのPDFiumViewerエンジンを使用する(default=1>\r\n\t[未]/BM,/BT,/BA,/BA,/BC: Select one box.(default=/BC:CrobBox): Boxies:MediaBox/BleedBox/TrimBox/ArtBox/CropBox\r\n\r\n[Make Hash command] 比較用ハッシュ値作成コマンド\r\n\t"+appName+" /MkHash ...<Render Options>... <PDF|PDF dir>\r\n\t/MKHash : ハッシュ値を出力する。前記の[Render Options]を指定すること\r\n\r\n[Compare command] 比較コマンド\r\n\t"+appName+" /FC ...<Render Options>... [/F]<Target PDF|PDF dir> [/Ref|Refernce] <Reference PDF|PDF dir>\r\n\t/FC\t: 2つのPDFを比較する。前記の[Render Options]を指定すること。無名引数が2つ必要です\r\n\t\t  事前に/MkHashを実行しておくことで高速に処理できる\r\n\t/Ref|Reference <<Reference PDF|PDF dir>> : 比較ファイル指定 \r\n\t/Result <result file> : 比較結果を格納するファイルパス\r\n\t\t/FCコマンドを指定すると一致したら0，不一致なら1を返却するようになる\r\n\t\t<result file>は、<pageNum(1始まり)>,<[OK] or [@Difference]>の行で構成される\r\n\r\n[ELSE ] その他のオプション\r\n\t/Para     <プロセス並行数>:本Exeの並行数を指定（デフォルト4)\r\n\t/ParaPage <ページ処理スレッド数>:ページ処理のスレッド数を指定（デフォルト4)\r\n\t[obs]/NoExeSepa :実行分離しない(遅い)\r\n\r\n/H or /? "
                +" : This help");
        }

        /// <summary>
        /// Returns -1 for help, bad options and missing paths. Otherwise it returns the result of
        /// the chosen render or compare path, and a parent process reads that value as the child's
        /// exit code.
        /// </summary>
        static int Main(string[] args){
            // The joined arguments are only used in log and summary text.
            string argsStr = string.Join(" ",args);
            var pm = new ParamData();
            
            bool isDir=false;
            string[] files =null;
            string[] files2 =null;
            List<string> pdfPathLstBoth =new List<string>();
            List<string> onlylst =new List<string>();


            // Hash kind passed to every HashData.load call, so target and reference hashes are
            // looked up the same way.
            string hashKind="RenderHash";
            int procNum = Environment.ProcessorCount;
            // This runs before the arguments are parsed, so it uses the paraPage value ParamData
            // starts with, and a later /Para replaces it. For example, 16 logical processors with
            // a paraPage of 4 give 12 parallel processes.
            if(procNum >= 10){
                pm.para=procNum-pm.paraPage;
            }

            // A queue lets each switch that takes a value dequeue the following token itself. When
            // the queue is empty, the value becomes "".
            Queue<string> argsQue = new Queue<string>(args);
            while (argsQue.Count > 0)
            {
                var arg = argsQue.Dequeue();
                // A leading '-' is rewritten to '/', so "-dpi" and "/DPI" reach the same branch.
                if (arg.FirstOrDefault() == '-'){
                    arg=System.Text.RegularExpressions.Regex.Replace(arg,@"^\-", "/");
                }

                var eIgnoreCase= StringComparer.OrdinalIgnoreCase;
                // The lambda captures this iteration's arg and compares it to each alias without
                // regard to case.
                Func<string[],bool> isOpt = opts => opts.Contains(arg,eIgnoreCase);

                // Box switches map to box names without regard to case. For example, "/bt" selects
                // "Trim".
                var BoxSelect = new Dictionary<string, string> (eIgnoreCase){{"/BM","Media"},{"/BT","Trim"},{"/BB","Bleed"},{"/BC","Crop"},{"/BA","Art"}};
                if ( isOpt(new[]{"/?","/H","/Help"}) ) { 
                    DispHelpDetail();
                    return -1;
                }
                else if( isOpt(new[]{"/F"}) ){
                    pm.pdfPath = argsQue.Count > 0 ? argsQue.Dequeue() : "";
                }
                else if( isOpt(new[]{"/Ref","/Reference"}) ){
                    pm.pdfPathRef = argsQue.Count > 0 ? argsQue.Dequeue() : "";
                }
                else if( isOpt(new[]{"/O","/Output"}) ){
                    pm.outuptImageDir = argsQue.Count > 0 ? argsQue.Dequeue() : "";
                }
                else if(  isOpt(new[]{"/D","/DPI"}) ){
                    // The value is only checked as a number here, and it is kept as a string. It
                    // is parsed again when conditionParams is built.
                    pm.dpi = argsQue.Count > 0 ? argsQue.Dequeue() : "";
                    double dpi =0;
                    if( ! double.TryParse(pm.dpi,out dpi) ){
                        Console.WriteLine("解像度が不正です:/D "+pm.dpi);
                        DispHelpNoArg();
                        return -1;
                    }
                }
                else if(isOpt(new[]{"/Para"}) ){
                    var parainput = argsQue.Count > 0 ? argsQue.Dequeue() : "";
                    // int.TryParse writes straight into pm.para, which becomes 0 if the text is
                    // invalid. The error return follows immediately in that case.
                    if( ! int.TryParse(parainput,out pm.para) ){
                        Console.WriteLine("並行数が不正です:/para "+parainput);
                        DispHelpNoArg();
                        return -1;
                    }
                }
                else if(isOpt(new[]{"/ParaPage"}) ){
                    var parainput = argsQue.Count > 0 ? argsQue.Dequeue() : "";
                    if( !int.TryParse(parainput,out pm.paraPage) ){
                        Console.WriteLine("並行数(ページスレッド数が不正です:/ParaPage "+parainput);
                        DispHelpNoArg();
                        return -1;
                    }
                }
                else if( isOpt(new[]{"/P","/Page"}) ){
                    pm.pageRange= argsQue.Count > 0 ? argsQue.Dequeue() : "";
                }
            
            
                else if( isOpt(new[]{"/JPG","/JPEG"}) ){
                    pm.imageType="JPG";
                }
                else  if( isOpt(new[]{"/PNG"}) ){
                    pm.imageType="PNG";
                }
                else  if( isOpt(new[]{"/TIF","/TIFF"}) ){
                    pm.imageType="TIFF";
                }
                else if( isOpt( new[]{"/GIF","/GIFF"} ) ){
                    pm.imageType="GIF";
                }
                else if( isOpt(new[]{"/BMP"})){
                    pm.imageType="BMP";
                }
                else if( isOpt(new[]{"/JPEGQ"}) ){
                    // The value must parse as an integer in the range 1 to 100. 0, 101 and text
                    // that is not a number all end the program with -1.
                    pm.jpegQ = argsQue.Count > 0 ? argsQue.Dequeue() : "";
                    int jpegQ;
                    if( ! int.TryParse(pm.jpegQ,out jpegQ) ){
                        Console.WriteLine("JPEG Qualityが不正です:/JPEGQ "+pm.jpegQ);
                        DispHelpNoArg();
                        return -1;
                    }
                    if( !( 0 < jpegQ  && jpegQ <=100)){
                        Console.WriteLine($"JPEG Qualityが不正です(not 1-100):/JPEGQ {jpegQ}");
                        return -1;
                    }
                }

                else if( isOpt(new[]{"/M"}) ){
                    pm.mode = argsQue.Count > 0 ? argsQue.Dequeue() : "";
                }

                else if( BoxSelect.ContainsKey(arg) ){
                    pm.boxSelect = BoxSelect[arg];
                }
                else if(   isOpt(new[]{"/HASH"}) ){
                    pm.bHash=true;
                }
                else if(   isOpt(new[]{"/MKHASH"}) ){
                    // /MkHash also turns on hashing, because building hash keys needs the hash
                    // computation.
                    pm.bMkHash=true;
                    pm.bHash=true;
                }
                else if(   isOpt(new[]{"/FC"}) ){
                    pm.bFC=true;
                }
                else if( isOpt(new[]{"/PDFium"}) ){
                    // /PDFium always consumes a value, and only 0 or 1 is accepted. Any other
                    // value returns -1.
                    pm.bPDFium=true;
                    var onoff_str = argsQue.Count > 0 ? argsQue.Dequeue() : "";
                    int onoff =0;
                    if( !int.TryParse(onoff_str,out onoff) ){
                        Console.WriteLine("PDFiumフラグが不正です:/PDFium "+onoff_str);
                        return -1;
                    }
                    if( onoff == 0 ){
                        pm.bPDFium=false;
                    }
                    else if( onoff == 1 ){
                        pm.bPDFium=true;
                    }
                    else{
                        Console.WriteLine("PDFiumフラグが不正です:/PDFium "+onoff_str);
                        return -1;
                    }
                }
                else if( isOpt(new[]{"/Verbose"})){
                        // The next token is always consumed as the value. Only True, 1 or ON (in
                        // any case) turn verbose on. With no token left, the value defaults to
                        // "True".
                        var vStr = argsQue.Count > 0 ? argsQue.Dequeue() : "True";
                        var vStr2=new[]{"True","1","ON"};
                        pm.bVerbose = vStr2.Contains(vStr,eIgnoreCase); 
                }
                else if( isOpt(new[]{"/SubExe"}) ){
                    pm.subExe = argsQue.Count > 0 ? argsQue.Dequeue() : "";
                    // The value must have the form "server:pipe". It names the pipe server that
                    // the parent process opened for this child.
                    if( pm.subExe.Split(':').Length < 2 ){
                        Console.WriteLine("SubExe指定は\":\"区切りが必要: "+pm.subExe);
                        return -1;
                    }
                }
                else if( isOpt(new[]{"/NoExeSepa"}) ){
                    // わざと遅くするオプション
                    pm.bExeSepa= false;
                }
                else if( isOpt(new[]{"/RESULT"}) ){
                    pm.resultPath = argsQue.Count > 0 ? argsQue.Dequeue() : "";
                }
                //無名１=PDFpath，無名２=PDF（ref）リファレンスpath
                else if( arg.FirstOrDefault()=='/' ){
                    Console.WriteLine("Warning::Ignore opt:"+arg);
                }
                else if( pm.pdfPath ==  ""  ){
                    pm.pdfPath = arg;
                }
                else if( pm.bFC == true ){
                    if( pm.pdfPathRef ==  ""  ){
                        pm.pdfPathRef = arg;
                    }
                }
            }


            // Echo is set up from the command line first, so that the child's start-up messages
            // follow the parent's /Verbose setting once the parameters are replaced below.
            RenderPDF.setEcho(pm.bVerbose);
            if( pm.bVerbose ){
                RenderPDF.echo("Varbose Mode!");
            }


            // This is the main process unless /SubExe was given.
            bool bMainProc = ! (pm.subExe != null);

            {
                IXData cltXData = null;
                if( bMainProc ){
                    RenderPDF.echo("++MainProcess start");
                    Console.WriteLine($"LogicalProcNum={procNum},ProcessParallelTasks={pm.para},PageParallelTasks={pm.paraPage}");
                }
                else {
                    // The child connects to the parent's pipe service and arranges to end itself
                    // when the main process ends. It then replaces its whole ParamData with the
                    // copy the parent prepared, so any other switches on the child's own command
                    // line are discarded.
                    var s = pm.subExe.Split(':');
                    var svrName = s[0];var svrPipeName = s[1];
                    cltXData=CLT_T.makeCLT<IXData>(svrName,svrPipeName);
                    Ut.Ut.SetAutoSelfKillByMainProcEnd(true);
                    pm = cltXData.GetParam();
                    RenderPDF.setEcho(pm.bVerbose);
                    RenderPDF.echo("++SubProcess start:"+pm.subExe);

                }

                // These checks run after the parameter swap, so a child checks the per-file path
                // it received from the parent.
                if( pm.pdfPath == ""){
                    Console.WriteLine("pdfファイルが指定されてません");
                    DispHelpNoArg();
                    return -1;
                }
                if( ! (File.Exists(pm.pdfPath) || Directory.Exists(pm.pdfPath )) ){
                    Console.WriteLine("ファイルが存在しません:"+pm.pdfPath);
                    return -1;
                }
                // The dpi and JPEG quality strings are parsed here for the renderer. Values given
                // on the command line were already checked during parsing.
                var conditionParams = new RenderConditionParams()
                {
                    Dpi=double.Parse(pm.dpi),
                    ImageType = pm.imageType,
                    BoxType=pm.boxSelect,
                    JpegQ = int.Parse(pm.jpegQ),
                };
                // GetAttributes works for both files and directories, so the existence check above
                // makes this call valid. In folder mode, only "*.pdf" files directly inside the
                // folder are used, stored by file name only.
                var isPdfDirOnly = File.GetAttributes(pm.pdfPath).HasFlag(FileAttributes.Directory);
                if( isPdfDirOnly ){
                    isDir=true;
                    files = Directory.GetFiles(pm.pdfPath, "*.pdf");
                    files = Array.ConvertAll( files,f =>Path.GetFileName(f) );
                }
                SortedDictionary<int, string> outImgAll = new SortedDictionary<int, string>();
                // Outside /FC, every PDF in the target folder is processed. In /FC, the list is
                // filled below with only the names present in both folders.
                if( ! pm.bFC && isPdfDirOnly ){
                    foreach( var onefile in files ){
                        pdfPathLstBoth.Add(onefile);
                    }
                }

                if( pm.bFC ){
                    if( pm.pdfPathRef ==  ""  ){
                        Console.WriteLine("比較モードで2つ目のpdfファイルが指定されてません");
                        return -1;
                    }
                    if( ! (File.Exists(pm.pdfPathRef) || Directory.Exists(pm.pdfPathRef)) ){
                        Console.WriteLine("比較ファイルが存在しません:"+pm.pdfPathRef);
                        return -1;
                    }
                    // A directory reference is accepted only when the target is also a directory.
                    // Names found on one side only are collected with a "tgt:" or "ref:" prefix
                    // and reported as warnings.
                    if( File.GetAttributes(pm.pdfPathRef).HasFlag(FileAttributes.Directory) ){
                        if( ! isPdfDirOnly ){
                            Console.WriteLine("比較対象はファイルパスでないといけません:"+pm.pdfPathRef);
                            return -1;
                        }
                        else{//両方dir
                            files2 = Directory.GetFiles(pm.pdfPathRef, "*.pdf");
                            files2 = Array.ConvertAll( files2,f =>Path.GetFileName(f) );
                            foreach( var f in files ){
                                // Pairs are matched by file name. For example, target {a.pdf,
                                // b.pdf} and reference {b.pdf, c.pdf} give the work list {b.pdf}
                                // and the warnings "tgt:a.pdf" and "ref:c.pdf".
                                if( files2.Contains(f) ){
                                    pdfPathLstBoth.Add(f);
                                }
                                else{
                                    onlylst.Add("tgt:"+f);
                                }
                            }
                            foreach( var f2 in files2 ){
                                if( ! ( pdfPathLstBoth.Contains(f2) ) ){
                                    onlylst.Add("ref:"+f2);
                                }
                            }
                        }
                    }
                    if( onlylst.Count() !=0 ){
                        Console.WriteLine($"不一致のファイル={onlylst.Count()}");
                        foreach(var only in onlylst ){
                            Console.WriteLine("warning [no match]="+only);
                        }
                    }
                }

                var stw=Stopwatch.StartNew();
                var outuptImageDir = pm.outuptImageDir;
                if( outuptImageDir == "" ){
                    if( isPdfDirOnly ){
                        var extStr = (pm.bFC ? ".DiffImage" : ".IMG");
                        // Trailing separators are removed first. Otherwise GetParent would return
                        // the folder itself and GetFileName would return an empty string. For
                        // example, "C:\work\pdfs\" gives "C:\work\pdfs.IMG", or
                        // "C:\work\pdfs.DiffImage" in /FC.
                        var pdfDirPath = pm.pdfPath.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);   //末尾の区切りを除く
                        outuptImageDir = Path.Combine(Directory.GetParent(pdfDirPath).FullName,Path.GetFileName(pdfDirPath)+extStr);
                        RenderPDF.echo("****Output dir="+outuptImageDir+" ******\n");
                        // In /MkHash mode, no image folder is created up front.
                        if( ! Directory.Exists(outuptImageDir) && ! pm.bMkHash ){
                            Directory.CreateDirectory(outuptImageDir);
                        }
                    }
                    else{
                        // For a single PDF, the images go into an "IMG" folder next to the file.
                        outuptImageDir = Path.Combine(Directory.GetParent(pm.pdfPath).FullName,"IMG");
                    }
                    // The chosen folder is written back into pm, so parameter copies cloned for
                    // child processes carry it.
                    pm.outuptImageDir = outuptImageDir;
                }


                var hashFilePath = "";
                var hashFilePathRef="";

                // The result stays -1 if no branch assigns it.
                int ret= -1;

                if(  ! isDir ){
                /////////##一個ずつレンダリング##///////////////

                    if( pm.bFC == false ){
                        // The hash container records the render settings, so a later load can
                        // match them. It is passed to RenderPdfDoc only in /MkHash mode; otherwise
                        // null is passed.
                        UtHash.HashData hashData=new HashData();
                        hashData.Head.SetRenderInfo(pm.dpi,pm.boxSelect,pm.imageType,pm.jpegQ);
                        ret=RenderPDF.RenderPdfDoc(Path.GetFullPath(pm.pdfPath),outuptImageDir,conditionParams,pm.pageRange,"pageBitMap",!pm.bMkHash,pm.bHash,pm.bMkHash?hashData:null,pm.bPDFium,pm.paraPage);
                        if( pm.bMkHash){
                            // The main process writes "<output dir>\<pdf name>.hash", creating the
                            // folder it skipped earlier. A child instead hands the hashes back
                            // through the pipe, and the parent merges them.
                            if( bMainProc ){
                                var mkHashFile = Path.Combine(outuptImageDir, Path.GetFileName(pm.pdfPath)+".hash");
                                Directory.CreateDirectory(outuptImageDir);
                                hashData.save(mkHashFile);
                            }
                            else{
                                cltXData.SetHashData(hashData);
                            }
                        }
                    }
                    else{
                        RenderPDF.echo("pre pdfPath="+pm.pdfPath);
                        RenderPDF.echo("pre pdfPathRef="+pm.pdfPathRef);
                        // Each side's hash data is looked up with the same kind and render
                        // settings. The path found for each side is returned through the ref
                        // argument.
                        var hashDataTgt = HashData.load(pm.pdfPath,hashKind,pm.dpi,pm.boxSelect,pm.imageType,pm.jpegQ,ref hashFilePath);
                        var hashDataRef= HashData.load(pm.pdfPathRef,hashKind,pm.dpi,pm.boxSelect,pm.imageType,pm.jpegQ,ref hashFilePathRef);

                        if( pm.resultPath !="" ){
                            // The result file is emptied first, so the compare step starts from an
                            // empty file for this run.
                            System.IO.File.WriteAllText(System.IO.Path.GetFullPath(pm.resultPath), "");
                        }
                        ret = RenderPDF.RenderPdfDocCompare(Path.GetFullPath(pm.pdfPath),Path.GetFullPath(pm.pdfPathRef),pm.resultPath
                                                                ,outuptImageDir,conditionParams,pm.pageRange,"pageBitMap",false
                                                                , hashDataTgt,hashDataRef,pm.bPDFium,pm.paraPage);
                        //↑パラレル1個で比較処理を実施する
                    }
                }
               
                else{
                    RenderPDF.echo("For Directory mode");
                    UtHash.HashData hashDataTgt =null;
                    UtHash.HashData hashDataRef =null;
                    // The target hash is loaded even in /MkHash mode so that hashFilePath is
                    // filled in for the save at the end. The loaded content is then thrown away
                    // and rebuilt from scratch.
                    hashDataTgt= HashData.load(pm.pdfPath,hashKind,pm.dpi,pm.boxSelect,pm.imageType,pm.jpegQ,ref hashFilePath);
                    if( pm.bMkHash ){
                        hashDataTgt=null;
                    }
                    if( hashDataTgt == null ){
                        hashDataTgt=new HashData();
                        hashDataTgt.Head.SetRenderInfo(pm.dpi,pm.boxSelect,pm.imageType,pm.jpegQ);
                    }
                    if( pm.bFC ){
                        hashDataRef= HashData.load(pm.pdfPathRef,hashKind,pm.dpi,pm.boxSelect,pm.imageType,pm.jpegQ,ref hashFilePathRef);
                        // With no stored reference hashes, an empty container carrying the current
                        // render settings is used.
                        if( hashDataRef == null ){
                            hashDataRef=new HashData();
                            hashDataRef.Head.SetRenderInfo(pm.dpi,pm.boxSelect,pm.imageType,pm.jpegQ);
                        
                        }
                    }
                    RenderPDF.echo($"Start render:Count={pdfPathLstBoth.Count}");
                    int count= pdfPathLstBoth.Count;

                    // Three folder strategies: one child process per PDF in parallel (not /FC);
                    // /FC with hashing done by child runs followed by a serial compare; or
                    // everything serially in this process when /NoExeSepa is given.
                    if( pm.bExeSepa && ! pm.bFC ){
                        var cts = new CancellationTokenSource();
                        var opt = new ParallelOptions()
                        {
                            MaxDegreeOfParallelism = pm.para,
                        };
                        // The result starts at 0, and any failing child sets it to -1. The value
                        // is shared by all worker threads.
                        ret = 0;
                        // Up to pm.para files are handled at once. IsCompleted is false when a
                        // worker called lpState.Stop.
                        if (!Parallel.For(0, pdfPathLstBoth.Count, opt,(index, lpState) =>
                        {

                            var pdfPath = Path.Combine(pm.pdfPath,pdfPathLstBoth[index]);
                            var curProcStr=$"{index+1}/{pdfPathLstBoth.Count}";
                            Console.WriteLine($"**Remain({count})****tgt({curProcStr})={pdfPath}");

                            
                            if( pm.bFC ){
                                var pdfPathRef = Path.Combine(pm.pdfPathRef,pdfPathLstBoth[index]);
                                //↓比較処理はメモリーと時間かかるしキャッシュとかいろいろ難しいのでSameProセスで処理する
                            }
                            else{IXData param;
                                param = new XData();
                                // Each worker clones the parameters and points the clone at its
                                // own PDF. The clone is the object the child fetches through
                                // GetParam.
                                var prm=pm.Clone();
                                prm.pdfPath = pdfPath;
                                param.SetParam(prm);

                                // A fresh GUID keeps the pipe names unique per file and per run.
                                // For example, index 3 gives "PN_<guid>" and "P_3_<guid>".
                                var guid =  Guid.NewGuid().ToString("N");
                                var svrName = "PN_"+guid;var svrPipeName = $"P_{index}_"+guid;
                                // The parent hosts the param object as an IXData service. If the
                                // host cannot be created, the whole loop is stopped.
                                var host = SVR_T.makeSVR(typeof(IXData),param, svrName,svrPipeName);
                                if( host == null ){
                                    Console.WriteLine("WCF cannot make");
                                    lpState.Stop();
                                    return;
                                }
    
                                var exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;

                                //別プロセスで実行（安定性向上）
                                var p=Ut.Ut.DoCmd(new string[] {exePath,"/SubExe", svrName+":"+svrPipeName }, bWait: false );
                                // DoCmd is started without waiting, so the worker blocks here
                                // until the child exits.
                                p.WaitForExit();
                                int retProc=p.ExitCode;
                                RenderPDF.echo($"retProc={retProc}");

                                // A child exit code of 0 or less is reported as a failure and
                                // marks the overall result as -1.
                                if(retProc < 1){
                                    ret = -1;
                                    Console.WriteLine($"Warning ::Cannot get PDFPage:{retProc},tgt={pdfPath},{argsStr}");
                                }

                                // GetHashData returns whatever the child stored through
                                // SetHashData. It may be null, for example if the child did not
                                // run in /MkHash mode.
                                var tmpH = param.GetHashData();
                                if( tmpH == null ){
                                    RenderPDF.echo("tmpH is null");
                                }

                                if( hashDataTgt !=null && tmpH !=null ){
                                    // Many workers merge into the same dictionary, so the merge is
                                    // done under a lock on hashDataTgt.
                                    lock(hashDataTgt){
                                        if(tmpH.Files.Count() < 1){
                                            Console.WriteLine($"Warning tempF.Count={tmpH.Files.Count()}");
                                        }
                                        //スレッドセーフでないので同時アクセス排除
                                        var result = hashDataTgt.Files.Concat(tmpH.Files.Where(pair => !hashDataTgt.Files.ContainsKey(pair.Key))).ToDictionary(pair => pair.Key, pair => pair.Value);
                                        hashDataTgt.Files=new SortedDictionary<string,HashFile>( result);
                                    }
                                }

                                // The process and the service host are released only after the
                                // child's hash data has been read.
                                p.Dispose();
                                host.Close();

                                param=null;
                                RenderPDF.echo($"End tgt({curProcStr})");
                            }

                            // The count only feeds the "Remain" progress text, and it is
                            // decremented atomically because workers finish concurrently.
                            Interlocked.Decrement(ref count);
                        })
                        .IsCompleted)
                        {
                            // On an aborted loop, bMkHash is cleared so that the partly merged
                            // hashes are not saved below.
                            Console.WriteLine("Abort!");
                            pm.bMkHash=false;
                            ret=-1;
                        }
                        RenderPDF.echo("********** コマンド終了*****"+argsStr+" ");
                    }
                    else if( pm.bExeSepa && pm.bFC ){
                        RenderPDF.echo("****************セパのFCモード******"+argsStr+"************");
                        // Reference hashes are loaded first. If none exist, this executable is run
                        // on the reference folder with /MkHash and the current dpi, format and
                        // JPEG quality, and the hashes are loaded again.
                        hashDataRef= HashData.load(pm.pdfPathRef,hashKind,pm.dpi,pm.boxSelect,pm.imageType,pm.jpegQ,ref hashFilePathRef);
                        //存在しなければMK

                        if( hashDataRef ==null ){
                            //自分呼び出し
                            var exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                            // The child is a full main process, so it takes the parallel folder
                            // path itself and starts its own per-file children.
                            var p=Ut.Ut.DoCmd(new string[] {exePath,"/MkHash",pm.pdfPathRef,"/D",pm.dpi,"/"+pm.imageType ,"/JPEGQ",pm.jpegQ}, bWait: true );
                            p.WaitForExit();
                            p.Dispose();
                    
                            hashDataRef= HashData.load(pm.pdfPathRef,hashKind,pm.dpi,pm.boxSelect,pm.imageType,pm.jpegQ,ref hashFilePathRef);
                            if( hashDataRef !=null ){
                                RenderPDF.echo(" OK hash ref");
                            }
                        }
                        else{
                            RenderPDF.echo(" OK hash ref(already exist)");
                        }
                        {
                        var exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                        // Target hashes are always rebuilt through a child /MkHash run before
                        // comparing, whether or not a hash file already exists.
                        var p=Ut.Ut.DoCmd(new string[] {exePath,"/MkHash",pm.pdfPath,"/D",pm.dpi,"/"+pm.imageType ,"/JPEGQ",pm.jpegQ}, bWait: true );
                        p.WaitForExit();
                        p.Dispose();
                
                        hashDataTgt= HashData.load(pm.pdfPath,hashKind,pm.dpi,pm.boxSelect,pm.imageType,pm.jpegQ,ref hashFilePath);
                        if( hashDataTgt !=null ){
                            RenderPDF.echo(" OK hash tgt");
                        }
                        }
                        RenderPDF.echo("****************FC開始*****"+argsStr+"**************");
                        // レンダリング済みなので高速
                        // hashファイル読み込み→各比較だけ実行
                        if( pm.resultPath != "" ){
                            // The result file is emptied once. The per-file compares then write
                            // into it, and a summary is prepended at the end.
                            System.IO.File.WriteAllText(System.IO.Path.GetFullPath(pm.resultPath), "");
                        }
                        int retMax=0;
                        int retFailN=0;
                        // Compares run serially, and each file's result above 0 counts that file
                        // as NG and adds to the page total. For example, results 0, 2 and 1 give 2
                        // NG files and 3 NG pages.
                        for (int index = 0; index < pdfPathLstBoth.Count;index++){
                            var pdfPath = Path.Combine(pm.pdfPath,pdfPathLstBoth[index]);
                            Console.WriteLine($"tgt={index+1}/{pdfPathLstBoth.Count}:{pdfPath}");
                            var pdfPathRef = Path.Combine(pm.pdfPathRef,pdfPathLstBoth[index]);

                            ret = RenderPDF.RenderPdfDocCompare(Path.GetFullPath(pdfPath),Path.GetFullPath(pdfPathRef),pm.resultPath,outuptImageDir,conditionParams,pm.pageRange,"pageBitMap",false 
                                                                ,hashDataTgt,hashDataRef,pm.bPDFium,pm.paraPage);
                            if( ret > 0){
                                retFailN++;
                                retMax+=ret;
                            }
                        }
                        stw.Stop();
                        var logMsg = "\n[結果]\n";
                        logMsg+="Args     ="+argsStr+"\n";
                        logMsg+="Target   ="+pm.pdfPath+"\n";
                        logMsg+="Reference="+pm.pdfPathRef+"\n";
                        logMsg+=$"不整合ファイル群={onlylst.Count()}\n";
                        foreach(var only in onlylst ){
                            logMsg+="\tWarning [no match]="+only+"\n";
                        }
                        logMsg+=$"NGファイル数={retFailN}\n";
                        logMsg+=$"NGページ数  ={retMax}\n";

                        logMsg+=$"Result={ret},time={(stw.ElapsedMilliseconds)/1000.0}[sec]";
                        Console.WriteLine(logMsg);
                        if( pm.resultPath != "" ){
                            // The compare lines already in the result file are read back, and the
                            // file is rewritten with the summary first and the details after it.
                            var detMsg=File.ReadAllText(pm.resultPath);
                            logMsg+="\n[詳細] *find @Difference\n";
                            File.WriteAllText(Path.GetFullPath(pm.resultPath), logMsg+detMsg);
                        }
                        RenderPDF.echo("****************[終了]セパのFCモード***"+argsStr+"***************");
                        // The exit code in this mode is the total of the positive compare results,
                        // not the last file's result.
                        ret=retMax;
                    }
                    else{
                        RenderPDF.echo("****************NoExeSepa*****"+argsStr+"**************");
                        if( pm.resultPath != "" ){
                            System.IO.File.WriteAllText(System.IO.Path.GetFullPath(pm.resultPath), "");
                        }
                        // All work runs in this process one file at a time. In /MkHash mode, every
                        // file's hashes go into the same hashDataTgt.
                        for (int index = 0; index < pdfPathLstBoth.Count;index++){
                            var pdfPath = Path.Combine(pm.pdfPath,pdfPathLstBoth[index]);
                            Console.WriteLine($"tgt={index+1}/{pdfPathLstBoth.Count}:{pdfPath}");

                            if( pm.bFC ){
                                var pdfPathRef = Path.Combine(pm.pdfPathRef,pdfPathLstBoth[index]);

                                ret = RenderPDF.RenderPdfDocCompare(Path.GetFullPath(pdfPath),Path.GetFullPath(pdfPathRef),pm.resultPath,outuptImageDir,conditionParams,pm.pageRange,"pageBitMap",false 
                                                                    ,hashDataTgt,hashDataRef,pm.bPDFium,pm.paraPage);
                            }
                            else{
                                ret = RenderPDF.RenderPdfDoc(Path.GetFullPath(pdfPath),outuptImageDir,conditionParams,pm.pageRange,"pageBitMap",!pm.bMkHash,pm.bHash,pm.bMkHash?hashDataTgt:null,pm.bPDFium,pm.paraPage);
                            }
                            count--;
                            // A forced collection after each document releases its rendering
                            // memory before the next file starts.
                            GC.Collect();

                        }
                    }

                    if( pm.bMkHash){
                        // The merged hashes for the whole folder are written to the path found
                        // when the target hash was loaded.
                        hashDataTgt.save(hashFilePath);
                    }
                }
                stw.Stop();
                Console.WriteLine($"result={ret},time={(stw.ElapsedMilliseconds)/1000.0}[sec]");
                // A child's return value becomes its exit code, which the parent checks against 1.
                return ret;
            }
        }
    }
}
