namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// Algorithm Type Enumeration
    /// </summary>
    public enum AlgorithmType
    {
        /// <summary>
        /// Explicit numbers fix the stored value of each algorithm type; inserting a member between
        /// these without a value would not shift them, but reusing 0 or 1 would.
        /// </summary>
        Basic   = 0,
        Advance = 1,
    }

    /// <summary>
    /// AnalysisMethodType
    /// </summary>
    public enum AnalysisMethodType
    {
        /// <summary>
        /// Unknown is 0, so a default-initialised field or a missing value reads as Unknown rather
        /// than as a real analysis step; the other numbers are explicit and should not be
        /// renumbered once saved.
        /// </summary>
        Unknown         = 0,
        BasicOperation  = 1,
        ImageOperation  = 2,
        ImageFilter     = 3,
        Binarization    = 4,
        BinarizeTransform = 5,
        Labeling            = 6,
        LabelTransform      = 7,
        FeatureFilter       = 8,
        Link = 9,
        BinaryOperation = 10,
        /// <summary>画像のフィルタ・演算</summary>
        FilterManipulate = 11,
        /// <summary>画像の補正(背景除去など)</summary>
        Correction = 12,
        /// <summary>画像からの物体検出</summary>
        ObjectDetect = 13,
        /// <summary>二つの検出物体の合成(共通部分)</summary>
        ObjectSynthesis = 14,
        /// <summary>二つの検出物体の併合(和)</summary>
        ObjectMerge = 15,
        /// <summary>検出物体を一つずつの領域として読む(ラベル付け)</summary>
        ObjectRead = 16,
        /// <summary>領域の形の加工(穴埋め、端の除去など)</summary>
        Binarize = 17,
        /// <summary>特徴量による領域の選別</summary>
        BinarizeDetectFilter = 18,
        /// <summary>物体間の関係の判定(リンク)</summary>
        RelatedObjectChecking = 19,
    }

    /// <summary>
    /// CVMetadataOutputTarget class
    /// </summary>
    public enum CVMetadataOutputTarget
    {
        /// <summary>
        /// Values are explicit so a persisted target keeps its meaning; ImageAndProjection is a
        /// separate value, not a flag combination of the other two.
        /// </summary>
        Measurement         = 0,
        Image               = 1,
        ImageAndProjection  = 2,
    }

    /// <summary>
    /// CVPPFileMoveAction
    /// </summary>
    public enum CVPPFileMoveAction
    {
        /// <summary>
        /// Nothing is 0, so an uninitialised action means no file is moved or copied.
        /// </summary>
        Nothing = 0,
        Move    = 1,
        Copy    = 2,
        /// <summary>後処理を行わない(メンテナンスモードで起動した時)</summary>
        SkipProcess = 3,
    }

    /// <summary>
    /// No member is named for a default, so a field that was never set reads as Resume, the value
    /// at 0.
    /// </summary>
    public enum CVPPMode
    {
        Resume      = 0,
        Suspend     = 1,
        ForceNormal = 2,
        /// <summary>測定の終わりの情報の集計</summary>
        InfomationSummary = 3,
    }

    /// <summary>
    /// Direction Type Enumeration
    /// </summary>
    public enum DirectionType
    {
        None        = 0,
        LeftTop     = 1,
        LeftBottom  = 2,
        RightTop    = 3,
        RightBottom = 4,
        /// <summary>
        /// Center is an alias with the same value as RightBottom, so the two cannot be told apart
        /// once stored or parsed, and ToString on either yields one of the two names, not a fixed
        /// one.
        /// </summary>
        Center      = RightBottom,
    }

    /// <summary>
    /// <see cref="AdminTool"/> 実行時の終了コード
    /// </summary>
    public enum EAdminToolExitCode
    {
        /// <summary>エラーなし</summary>
        NoError         = 0,
        /// <summary>エラーアリ</summary>
        Error           = 1,
        /// <summary>サイレントモード時にエラーなし</summary>
        SilentNoError   = 2,
    }

    /// <summary>
    /// アタッチメント種別列挙型
    /// </summary>
    public enum EAttachmentType
    {
        /// <summary>不定種別</summary>
        UnknownType             = -1,

        /// <summary>ディッシュ１ウェル</summary>
        Dish1                   = 0,
        /// <summary>ディッシュ３ウェル</summary>
        Dish3                   = 1,
        /// <summary>プリペアドスライドグラス オート生物</summary>
        PreparedSlide1          = 2,
        /// <summary>プリペアドスライドグラス 骨粗鬆症（足の裏）</summary>
        PreparedSlide4          = 3,
        /// <summary>マイクロプレート光量測定　OPPF</summary>
        Microplate              = 4,
        /// <summary>チャンバースライド ラボテック製</summary>
        ChamberedSlide          = 5,
        /// <summary>チャンバーマイクロプレート ラボテック製、ヌンク製</summary>
        ChamberedMicroplate     = 6,

        /// <summary>ディッシュ１ウェルR2</summary>
        Dish1R2                 = 7,
        /// <summary>プリペアドスライドグラスR2 オート生物</summary>
        PreparedSlide1R2        = 8,
        /// <summary>低温プリペアドスライドグラスR2 オート生物</summary>
        LowTempDish1            = 9,
        /// <summary>カバーガラスチャンバー オート生物</summary>
        CoverGlassChamber       = 10,

        /// <summary>プリペアドスライドグラスR3 オート生物</summary>
        PreparedSlide1R3        = 11,

        /// <summary>アタッチメント無し</summary>
        None                            = 20,
        /// <summary>ディッシュ</summary>
        Dish                            = 21,
        /// <summary>13mm ディッシュ</summary>
        Dish13mm                        = 22,
        /// <summary>30mm ディッシュ</summary>
        Dish30mm                        = 23,
        /// <summary>30mm ペトリディッシュ</summary>
        PetriDish30mm                   = 24,
        /// <summary>60mm ディッシュ</summary>
        Dish60mm                        = 25,
        /// <summary>ディッシュ3枚</summary>
        Dish3dish                       = 26,
        /// <summary>スライドチャンバー1枚</summary>
        OneSlideChamber                 = 27,
        /// <summary>スライドチャンバー1枚(DPF 追加機構: 観察範囲 35x15mm)</summary>
        OneSlideChamber1                = 28,
        /// <summary>スライドグラス</summary>
        SlideGlass                      = 29,
        /// <summary>スライドグラス(iCys)</summary>
        ICMSlideGlass                   = 30,
        /// <summary>ウェルプレート</summary>
        WellPlate                       = 31,
        /// <summary>ウェルプレート(iCys)</summary>
        ICMWellPlate                    = 32,
        /// <summary>マイクロプレートとプリペアドスライド</summary>
        MicroplateAndPrepared           = 33,
        /// <summary>チャンバーグラス</summary>
        ChamberGlass                    = 34,
        /// <summary>チャンバーグラス 4ウェル</summary>
        ChamberGlass_4_Wells            = 35,
        /// <summary>チャンバーグラス 8ウェル</summary>
        ChamberGlass_8_Wells            = 36,
        /// <summary>左ディッシュ治具 14mm</summary>
        CQ1DishJigLeft14mm              = 37,
        /// <summary>左ディッシュ治具 35mm(プレセル)</summary>
        CQ1DishJigLeft35mmPreCell       = 38,
        /// <summary>左ディッシュ治具 35mm(プレセル 15mm 窓)</summary>
        CQ1DishJigLeft35mmPreCell15mm   = 39,
        /// <summary>右スライド治具</summary>
        CQ1SlideJigRight                = 40,
        /// <summary>左ディッシュ治具 14mm(CV1000)</summary>
        CV1000DishJigLeft14mm           = 41,
        /// <summary>治具</summary>
        JIG                             = 42,
        /// <summary>治具2</summary>
        JIG2                            = 43,
        /// <summary>治具2(プリペアド)</summary>
        JIG2P                           = 44,
        /// <summary>実験用 100mm 浅型ディッシュ</summary>
        Experiment_100mmShallowDish     = 45,
        /// <summary>実験用 35mm 浅型ディッシュ</summary>
        Experiment_35mmShallowDish      = 46,
        /// <summary>実験用 S2 小型</summary>
        Experiment_S2Small              = 47,
        /// <summary>実験用 25x75mm スライドグラス</summary>
        Experiment_Glass25x75mmMicroscopeSlide = 48,
        /// <summary>プリペアドスライド(スライドグラスの標本)</summary>
        PreparedSlide                   = 49,
        /// <summary>高倍率の直接観察台</summary>
        HighMagDirectObservTable        = 50,
        /// <summary>標準アタッチメント</summary>
        Standard                        = 51,
        /// <summary>IC ファーストボード</summary>
        ICFirstBoard                    = 52,
        /// <summary>IC ファーストボード(治具として扱うとき)</summary>
        ICFirstBoard_JigMode            = 53,
        /// <summary>96 ウェルの回収ステージ(セルサンプラーの回収先)</summary>
        CollectingStage96               = 54,

        /// <summary>ステージ台座アジャスター</summary>
        StageCenterAdjuster     = 100,
        /// <summary>シェーディング測定ホルダー</summary>
        ShadingMeasurement      = 101,

        /// <summary>iCys標準タイプ</summary>
        ICMAttachment                   = 3000,
        /// <summary>iCys環境制御対応タイプ</summary>
        ICMAttachmentEnviroment         = 3001,

        /// <summary>手動撮影用のフォルダ ID で選ぶタイプ</summary>
        FolderIDInManual                = 4000,
        /// <summary>プロトコル撮影用のフォルダ ID で選ぶタイプ</summary>
        FolderIDInProcedure             = 4001,

        /// <summary>96 ウェル用のホルダー</summary>
        GHS96                           = 5000,
        /// <summary>チャンバー付き容器を載せる型</summary>
        DEV_ATTCH_CHAMBERED             = 5001,
        /// <summary>ウェルを観察する型</summary>
        DEV_ATTCH_WELLOBS               = 5002,
        /// <summary>空のアタッチメント</summary>
        DEV_ATTCHTYPE_BLANK             = 5003,
        /// <summary>チャンバーのホルダー</summary>
        Chamber                         = 5004,
        /// <summary>ホルダーを重ねたプレート(ウェルごとにホルダー)</summary>
        StackPlate                      = 5005,
        /// <summary>特殊ホルダ(調整ツールの環境検査)</summary>
        SPECIALHOLDER                   = 6000,
    }

    /// <summary>
    /// セルポジション種別列挙型 <br/>
    /// </summary>
    public enum ECellPosition : int
    {
        /// <summary>Top側</summary>
        Top = 0,
        /// <summary>Bottom側</summary>
        Bottom = 1,
    }

    /// <summary>
    /// Z-Stack Mode 種別
    /// </summary>
    public enum EChannelZStackMode : int
    {
        /// <summary>スライス選択すべて。</summary>
        All         = 0,
        /// <summary>中央Z位置スライスのみ選択。</summary>
        Center1     = 1,
        /// <summary>Top位置からN枚スライスを選択。</summary>
        NSlices     = 2,
        /// <summary>Center位置からN枚スライスを選択。</summary>
        CenterNSlices = 3,
        /// <summary>ボトム位置の 1 枚のみ選択(ソフトフォーカスのチャンネル)。</summary>
        OneImageAtBottom = 4,
    }

    /// <summary>
    /// ガスケットリング形状タイプ
    /// </summary>
    public enum EGasketType
    {
        /// <summary>カバーガラスチャンバー型</summary>
        CoverGlassType = 0,
        /// <summary>スライドグラスチャンバー型</summary>
        SlideGlassType = 1,
    }

    /// <summary>
    /// TIFFファイル保存時の圧縮形式値
    /// </summary>
    /// <remarks>
    /// ※v1.7 で LZW にマーキングされる問題が発生しているため、 Lzw => 4, Lzw2 = 7 を定義<br />
    /// 　LibTIFF 経由の場合は 7、 BitMiracle 経由の場合は 4 が出力される
    /// </remarks>
    public enum EImageCompressType
    {
        /// <summary>LZW圧縮(4)</summary>
        Lzw    = 4,
        /// <summary>ZIP圧縮(6)</summary>
        Zip    = 6,
        /// <summary>LZW圧縮(7)</summary>
        Lzw2   = 7,
    }

    /// <summary>
    /// インキュベーション構成選択
    /// </summary>
    public enum EIncubationMode
    {
        /// <summary>専用ステージ取り付け構成</summary>
        HighTemperature = 0,
        /// <summary>低温ステージ取り付け構成</summary>
        LowTemperature = 1,
        /// <summary>CO2制御なしの環境取り付け構成</summary>
        NoCO2Control = 2,
    }

    /// <summary>
    /// 装置種別
    /// </summary>
    public enum EMachineType
    {
        /// <summary>
        /// Values are explicit so that stored or serialised numbers keep meaning if members are
        /// reordered; new machine types should take fresh numbers rather than reuse these.
        /// </summary>
        CV1000  = 0,
        ICM     = 1,
        /// <summary>アタッチメントを基本種別で選ぶ構成</summary>
        Based   = 2,
        /// <summary>CV8000</summary>
        CV8000  = 3,
        /// <summary>CQV</summary>
        CQV     = 4,
        /// <summary>R104(シャッター管理を行う機種)</summary>
        R104    = 5,
        /// <summary>R150(レーザーエンハンスメントを行う機種)</summary>
        R150    = 6,
        /// <summary>R155(レーザーエンハンスメントを行う機種)</summary>
        R155    = 7,
        /// <summary>SCF(インキュベータの温度表示をアクセッサが決める機種)</summary>
        SCF     = 8,
        /// <summary>ISI(ステージインキュベータの種類を装置から読む機種)</summary>
        ISI     = 9,
    }

    /// <summary>
    /// 測定結果区分
    /// </summary>
    public enum EMeasurementResult
    {
        /// <summary>
        /// Completed is 0, so a result that was never assigned reads as Completed; code that needs
        /// to tell "not finished" apart must track that separately.
        /// </summary>
        Completed           = 0,
        Stopped             = 1,
        Aborted             = 2,
        UnexpectedAbort     = 3,
        /// <summary>画像の取得は終わったが、解析が終わらなかった</summary>
        SuccessImageAcqusitionWithAnalysisFailure = 4,
    }
    
    /// <summary>
    /// Z優先/チャンネル優先
    /// </summary>
    public enum EPriorityMode
    {
        /// <summary>
        /// Values are explicit; a default-initialised setting reads as ZStakingPriority.
        /// </summary>
        ZStakingPriority = 0,
        ChannelPriority = 1,
        /// <summary>AF 優先(各チャネルの Z オフセットを 0 にして撮る)</summary>
        AutoFocus = 2,
    }

    /// <summary>
    /// 参照先リソースファイル種別
    /// </summary>
    public enum EResourceFeature
    {
        /// <summary>
        /// Explicit numbers fix which resource kind each stored value names; add new kinds with new
        /// numbers at the end.
        /// </summary>
        RTF                 = 0,
        AlmDef              = 1,
        MeasurementMode     = 2,
        Icon                = 3,
        AbtPict             = 4,
        LiPict              = 5,
    }

    /// <summary>
    /// Sample Container Type Enumeration
    /// </summary>
    public enum ESampleContainerType
    {
        /// <summary>dish form factor.</summary> 
        Dish                = 1,
        /// <summary>prepared slide form factor.</summary> 
        PreparedSlide       = 2,
        /// <summary>well plate form factor.</summary> 
        Microplate          = 3,
        /// <summary>cover glass chamber form facter.</summary>
        CoverGlassChamber   = 4,
        /// <summary>cover glass slide chamber form facter.</summary>
        SlideChamber        = 5,
        /// <summary>φ60mm glass bottom dish.</summary>
        Dish60mm            = 6,
    }

    /// <summary>
    /// メモリ優先設定
    /// </summary>
    /// <remarks>
    /// LensTeachPosPulse:メモリ優先でレンズ位置パルスを優先登録する。
    /// </remarks>
    public enum ESaveMemoryMode
    {
        /// <summary>メモリ優先でレンズ位置パルスを優先登録する</summary>
        LensTeachPosPulse   = 0,
        /// <summary>メモリ優先でレーザー閾値を優先登録する</summary>
        LaserThresh         = 1,
        /// <summary>メカニカル原点(ステージセンター)とレンズ位置を書き戻して保存する</summary>
        MechanicalOrigin    = 2,
        /// <summary>レーザー閾値を書き戻して保存する</summary>
        Lens                = 3,
    }

    /// <summary>
    /// Software Auto focus 設定頻度
    /// </summary>
    public enum ESoftFocusFrequency
    {
        /// <summary>初回のみ</summary>
        FirstTime   = 0,
        /// <summary>Well内フィールド毎</summary>
        EveryTime   = 1,
    }
    
    /// <summary>
    /// Data Key Item Mode Enumeration
    /// </summary>
    public enum ESubItemKeyMode
    {
        /// <summary>分割しない</summary> 
        DontSplit = 0,
        /// <summary>複数分割ウェル番号</summary>
        Well = 1,
        /// <summary>複数分割エリア番号</summary> 
        Area = 2,
        /// <summary>設定の一覧(ウェルに一覧の設定を割り当てる)</summary>
        SubItemList = 3,
    }

    /// <summary>
    /// Well Count Method Enumeration
    /// </summary>
    public enum EWellCountMethod
    {
        /// <summary>Single well item.</summary>
        Single = 0,
        /// <summary>Multiple well items of the holder.</summary> 
        HolderCount = 1,
        /// <summary>Number of inlets / wells of a sample container.</summary>
        ContainerWellCount = 2,
    }

    /// <summary>
    /// [DEPRECATED] 測定が大きくなった場合にコレクション処理が走ると長時間処理が発生するため、これを抑止するもの。
    /// 通常の測定では必要ないモードである。
    /// </summary>
    public enum FastTimeGCMode
    {
        /// <summary>GC無し</summary>
        None            = 0,
        /// <summary>GCLatencyMode.Default</summary>
        Default         = 1,
        /// <summary>GCLatencyMode.NormalCollection</summary>
        NormalCollection = 2,
        /// <summary>BGCが重く出来ないため、一時的にNormal2にする</summary>
        LOHCompaction    = 3,
    }

    /// <summary>
    /// Filed Analysis Type Enumeration
    /// </summary>
    public enum FiledAnalysisType
    {
        /// <summary>Field every analysis</summary> 
        Single          = 0,
        /// <summary>Tiling area analysis</summary> 
        TilingArea      = 1,
        /// <summary>Select field area analysis</summary> 
        SelectedSingle  = 2,
    }

    /// <summary>
    /// フォーカス位置決定方法種別
    /// </summary>
    public enum FocusLocationType
    {
        /// <summary>全ポイントにて実施(0)</summary>
        EveryField  = 0,                // 全フィールド
        /// <summary>ウェル中央のエリア毎に実施(1)</summary>
        CenterArea  = 1,                // ウェルの中心エリア毎（ここから本・・・）
        /// <summary>ウェル内エリアのグリッド毎に実施(2)</summary>
        GridArea    = 2,                // ウェル内エリアのグリッド毎（ここから本・・・）
        /// <summary>ウェル毎に実施(3)</summary>
        EveryWell   = 3,                // ウェル毎
        /// <summary>ウェル内指定のグリッド毎に実施(4)</summary>
        GridWell    = 4,                // ウェル内のグリッド指定毎（ここから本・・・）
    }

    /// <summary>
    /// グルーピング集計処理種別
    /// </summary>
    public enum GroupFunctionType
    {
        /// <summary>
        /// Explicit numbers fix each grouping function's stored value; reordering names without
        /// keeping these numbers would change saved selections.
        /// </summary>
        Average = 0,
        Median = 1,
        StandardDeviation = 2,
        Count = 3,
        Sum = 4,
        Min = 5,
        Max = 6,
        /// <summary>
        /// The analysis groups whose statistics the feature database is initialized with; they
        /// name no SQL aggregate of their own, and each stands for the statistics of the features
        /// (Average, Median, StandardDeviation, Sum, Min, Max, with the object Count).
        /// </summary>
        AutoFocus = 7,
        Classfication = 8,
        SingleCell = 9,
        Tracking = 10,

        /// <summary>
        /// グループ関数なし
        /// </summary>
        None = 11,
    }

    /// <summary>
    /// Holder Item Type Enumeration
    /// </summary>
    public enum HolderItemType
    {
        /// <summary>unknown.</summary> 
        Unknown             = 0,
        /// <summary>dish form factor.</summary> 
        Dish                = ESampleContainerType.Dish,
        /// <summary>prepared slide form factor.</summary> 
        PreparedSlide       = ESampleContainerType.PreparedSlide,
        /// <summary>well plate form factor.</summary> 
        Microplate          = ESampleContainerType.Microplate,
#pragma warning disable 1591
        /// <summary>
        /// These members take their values from ESampleContainerType, so HolderItemType and
        /// ESampleContainerType stay numerically interchangeable by cast; changing a container
        /// value changes the holder value too, and Unknown at 0 has no container counterpart.
        /// </summary>
        CoverGlassChamber   = ESampleContainerType.CoverGlassChamber,
        SlideChamber        = ESampleContainerType.SlideChamber, 
        Dish60mm            = ESampleContainerType.Dish60mm,
        /// <summary>plate adapter (one well per holder).</summary>
        PlateAdapter        = 100,
        /// <summary>cover glass chamber of a non-standard size (one well per holder).</summary>
        NonStandardCoverGlassChamber = 101,
#pragma warning restore 1591
    }

    /// <summary>
    /// Gain value of various fallback process setup of the device.
    /// </summary>
    public interface IGainParameter : System.ICloneable
    {
        /// <summary>
        /// Gets the gain.  
        /// </summary>
        object Gain { get; }

        /// <summary>
        /// カメラのゲインタイプ設定値
        /// </summary>
        Welbetor.LS.ICM.ImageLib.ICaptureDevice.CameraParameter.ECameraGainType Type { get; }

        /// <summary>
        /// Gets the unit.  
        /// </summary>
        string Unit { get ; }

        /// <summary>
        /// Caption, Index, Text and Value are settable or readable by any implementer; Index is
        /// nullable, so callers must handle a gain with no index.
        /// </summary>
        string Caption { get; }

        int? Index { get; set; }

        string Text { get; set; }

        int Value { get; set; }

        /// <summary>
        /// Redeclaring ToString here makes it part of the contract, though every object already has
        /// it; it adds no new member.
        /// </summary>
        string ToString();
    }

    /// <summary>
    /// Unlike IValueObject.GetElement, this takes no element name, so the implementer chooses the
    /// element name itself.
    /// </summary>
    public interface IGuideWall : System.ICloneable
    {
        System.Xml.Linq.XElement GetElement();
    }

    /// <summary>
    /// Implementers must supply IEquatable&lt;ILightSource&gt;; collections and comparisons of
    /// light sources rely on that equality rather than on reference identity.
    /// </summary>
    public interface ILightSource : System.ICloneable, System.IEquatable<ILightSource>
    {
        /// <summary>
        /// 光源番号<br/>
        /// </summary>
        /// <seealso cref="ECaptureDeviceLightSource"/>
        int LightSourceIndex { get; set; }

        /// <summary>
        /// 光源コード(文字列) <br/>
        /// </summary>
        string Name { get; }

        /// <summary>
        /// 光源出力設定
        /// </summary>
        Models.ModelData.Primitive.NumericSettingItemBase<decimal> Power { get; }

        /// <summary>
        /// 光源シャッター設定
        /// </summary>
        Shutter Shutter { get; }

        /// <summary>
        /// Same as IGuideWall: the element name is fixed by the implementer, not passed in.
        /// </summary>
        System.Xml.Linq.XElement GetElement();

        /// <summary>
        /// 光源パラメータに変換します。
        /// </summary>
        LightSourceParameter ToLightSourceParameter();
    }

    /// <summary>
    /// Only Message is required; it is settable so the text can be changed after creation.
    /// </summary>
    public interface ISelfDiagnosisItem
    {
        /// <summary>
        /// アイテムに表示する説明事項（UIから変更可能）
        /// </summary>
        string Message { get; set; }
    }

    /// <summary>
    /// TrgetNode is the member name as declared and must be used in that spelling by implementers
    /// and callers.
    /// </summary>
    public interface ITargetNode : System.ICloneable
    {
        string Name { get; }

        string Caption { get; set; }

        string TrgetNode { get; set; }

        /// <summary>
        /// Relationship is read-only here, so an implementer fixes it; see RelationshipType, where
        /// OneToOne is the default at 0.
        /// </summary>
        RelationshipType Relationship { get; }
    }

    /// <summary>
    /// ウェル（正確にはウェルを用いた試料容器）のハンドリングに関連したメンバを宣言します。
    /// </summary>
    public interface IWellHandling
    {
        /// <summary>ウェル数を取得します。</summary>
        int WellCount { get; }
        /// <summary>x方向の並び数を取得/指定します。</summary>
        int RowCount { get; set; }
        /// <summary>y方向の並び数を取得/指定します。</summary>
        int ColumnCount { get; set; }

        /// <summary>ウェル内幅の値[mm]を取得/指定します。</summary>
        decimal Width_mm { get; set; }
        /// <summary>ウェル内高さの値[mm]を取得/指定します。</summary>
        decimal Height_mm { get; set; }
        /// <summary>ウェル内深さの値[mm]を取得/指定します。</summary>
        decimal Depth_mm { get; set; }
        /// <summary>ウェルの水平方向の中心ピッチの値[mm]を取得/指定します。</summary>
        decimal ColumnPitch_mm { get; set; }
        /// <summary>ウェルの垂直方向の中心ピッチの値[mm]を取得/指定します。</summary>    
        decimal RowPitch_mm { get; set; }
        /// <summary>左端ウェルの中心値（試料容器の左端からの距離）[mm]を取得/指定します。</summary>
        decimal LeftMargin_mm { get; set; }
        /// <summary>左端ウェルの中心値オフセット（試料容器の左端からの距離の補正値）[mm]を取得/指定します。</summary>
        decimal LeftMarginOffset_mm { get; set; }
        /// <summary>上端ウェルの中心値（試料容器の上端からの距離）[mm]を取得/指定します。</summary>
        decimal TopMargin_mm { get; set; }
        /// <summary>上端ウェルの中心値オフセット（試料容器の上端からの距離の補正値）[mm]を取得/指定します。</summary>
        decimal TopMarginOffset_mm { get; set; }
        /// <summary>ウェルの開口部の幅の値[mm]を取得/指定します。</summary>
        decimal WellTopWidth_mm { get; set; }
        /// <summary>ウェルの開口部の高さの値[mm]を取得/指定します。</summary>
        decimal WellTopHeight_mm { get; set; }
        /// <summary>ウェルの底面の幅の値[mm]を取得/指定します。</summary>
        decimal WellBottomWidth_mm { get; set; }
        /// <summary>ウェルの底面の高さの値[mm]を取得/指定します。</summary>
        decimal WellBottomHeight_mm { get; set; }
        /// <summary>ウェルの水平方向の形状を取得/指定します。</summary>
        ShapeType WellShape { get; set; }
        /// <summary>ウェル内の液量[μl]を取得/指定します。</summary>
        decimal WellVolume_ul { get; set; }
    }
    
    /// <summary>
    /// Shading Correction Type
    /// </summary>
    public enum ImageCorrectionType
    {
        /// <summary>シェーディング／ダーク補正なし</summary> 
        None = 0,
        /// <summary>ダーク補正のみあり</summary>
        Dark = 1,
        /// <summary>ダーク補正／シェーディング補正あり（cv1000-static-shading-model.tsv）</summary> 
        DarkAndShading = 2,
    }

    /// <summary>
    /// 液浸モード 種別
    /// </summary>
    public enum ImmersionType
    {
        /// <summary>ドライ：0</summary>
        Dry = 0,
        /// <summary>水浸：1</summary>
        Water = 1,
        /// <summary>油浸：2</summary>
        Oil = 2,
        /// <summary>グリセロール：3</summary>
        Glycerin = 3,
        /// <summary>シリコーン：4</summary>
        Silicone = 4,
        /// <summary>P1000</summary>
        P1000 = 5,
    }

#pragma warning disable 1591
    /// <summary>
    /// No values are given, so these are numbered 0, 1, 2, 3 in declaration order; reordering the
    /// members changes the stored numbers.
    /// </summary>
    public enum JigModeType
    {
        Left_Dish,
        Center_Slide,
        Right_Slide,
        /// <summary>治具として扱わない(最初の状態)</summary>
        NotJig,
    }
#pragma warning restore 1591

    /// <summary>
    /// LSAF 火入れ検出対象種別
    /// </summary>
    public enum LaserAFDetectType
    {
        /// <summary>
        /// Default is 0, so an unset detection target means the default case rather than Bottom or
        /// Nothing.
        /// </summary>
        Default = 0,    // 全ウェル（デフォルト値）
        Bottom = 1,    // ボトム面
        Nothing = 2,    // なし
    }

    /// <summary>
    /// 光源区分
    /// </summary>
    public enum LightSourceType
    {
        /// <summary>レーザー光源</summary>
        Laser   = 0,
        /// <summary>ハロゲンランプ光源（Color LED1-4）</summary>
        Lamp    = 1,
    }

    /// <summary>
    /// Material Type Enumeration
    /// </summary>
    public enum MaterialType
    {
        /// <summary>Glass</summary> 
        Glass = 0,
        /// <summary>Plastic</summary> 
        Plastic = 1,
    }

    /// <summary>
    /// Method Type Enumeration
    /// </summary>
    public enum MethodType
    {
        /// <summary>Confocal fluorescence.</summary> 
        ConfocalFluorescence = 0,
        /// <summary>Epi-fluorescence.</summary>
        EpiFluorescence = 1,
        /// <summary>Phase contrast.</summary>
        PhaseContrast = 2,
        /// <summary>Bright field.</summary>
        BrightField = 3,
        /// <summary>No method set.</summary>
        None = 7,
        /// <summary>Spinning-disk confocal imaging.</summary>
        SD = 8,
        /// <summary>Widefield imaging.</summary>
        Widefield = 9,
        /// <summary>DPC (differential phase contrast) made from bright-field images (CE bright field).</summary>
        DPC = 11,
        /// <summary>Chosen automatically (the base method of the affine calculation).</summary>
        AutoSelect = 12,
        /// <summary>Chosen by hand (the base method of the affine calculation: its emission filter).</summary>
        Manual = 13,
        /// <summary>画像(シェーディング補正の対象)</summary>
        Image = 14,
        /// <summary>最小値投影</summary>
        Min = 15,
        /// <summary>時間方向の最小値投影</summary>
        TemporalMin = 16,
        /// <summary>スポット(反射光の点)で試料面を探す Z サーチ(隣り合うスライスの差の広がりで焦点を見る)</summary>
        SpotSearch = 17,
    }
    /// <summary>
    /// Node タイプ
    /// </summary>
    public enum NodeType
    {
        /// <summary>
        /// Values are explicit; an unset node type reads as Single.
        /// </summary>
        Single = 0,
        Link = 1,
    }

    /// <summary>
    /// image pixel interpolation type
    /// </summary>
    public enum PixelInterpolationType
    {
        /// <summary>
        /// NearestNeighbor is 0, so an unset interpolation reads as nearest neighbour.
        /// </summary>
        NearestNeighbor = 0,
        Bilinear = 1,
    }

    /// <summary>
    /// ユースケース区分
    /// </summary>
    public enum PurposeType
    {
        /// <summary>
        /// Explicit numbers fix each purpose's stored value; Fluor is the value an unset field
        /// reads as.
        /// </summary>
        Fluor   = 0,
        DIC     = 1,
        PH      = 2,
    }

    /// <summary>
    /// No summary is given; SingleColor is 0 and is the value an unset field takes.
    /// </summary>
    public enum RegionViewModeType
    {
        SingleColor    = 0,
        MultiColor     = 1
    }

    /// <summary>
    /// Relationship Type Enumeration
    /// </summary>
    public enum RelationshipType
    {
        /// <summary>1:1</summary> 
        OneToOne,
        /// <summary>1:many</summary>
        OneToMany,
        /// <summary>関係の名前が ICM に無いノード(CellPathfinder の木から写したもの): 親と同じに扱う</summary>
        Parent,
    }

    /// <summary>
    /// クロップ時に切り出しで指定する形状
    /// </summary>
    public enum ShapeEnum
    {
        /// <summary>矩形指定：0</summary>
        Rectangle = 0,

        /// <summary>真円指定：1</summary>
        Circle = 1
    }

    /// <summary>
    /// Used by IWellHandling.WellShape; Round is 0, so a well shape that was never set reads as
    /// Round.
    /// </summary>
    public enum ShapeType
    {
        /// <summary>
        /// 丸
        /// </summary>
        Round = 0,
        /// <summary>
        /// 角型
        /// </summary>
        Rectangle = 1,
    }

    /// <summary>
    /// Z-Image Type
    /// </summary>
    public enum ZImageType
    {
        /// <summary>Slice image.</summary> 
        Slice = 0,
        /// <summary>MIP image.</summary> 
        MIP = 1,
        /// <summary>SUM image.</summary> 
        SUM = 2,
    }

    /// <summary>
    /// ZProper刻み幅モード列挙型
    /// </summary>
    public enum ZProperStepMode
    {
        /// <summary>Resolutionステップ型刻み幅(0)</summary>
        Resolution = 0,
        /// <summary>視野番号に対し刻み幅の値を定義したデータの参照を行う指定()</summary>
        View = 1
    }

    /// <summary>
    /// Z-Position Type
    /// </summary>
    public enum ZTargetType
    {
        /// <summary>All image.</summary> 
        AllData = 0,
        /// <summary>Center one image.</summary> 
        CenterOne = 1,
        /// <summary>MIP image.</summary> 
        MIP = 2,
        /// <summary>
        /// Projection is an alias of MIP with the same underlying value; code comparing against
        /// either name matches both, and serialised text may come back as either name.
        /// </summary>
        Projection = MIP,
        /// <summary>Sum image.</summary> 
        Sum = 3,
        /// <summary>
        /// SUM aliases Sum with value 3, so both spellings parse to one value; renumbering Sum
        /// moves SUM with it, but removing either name breaks text that uses it.
        /// </summary>
        SUM = Sum,
    }
}
