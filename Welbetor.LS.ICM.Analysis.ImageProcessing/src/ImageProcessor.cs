/*
 * Relabels, expands and hole-fills labelled regions in a stack of 2D slices whose pixels are read
 * as 32-bit labels through raw pointers. CreateIplImageWith2DLabel splits each slice's labels into
 * connected pieces, stores their features and groups the pieces by original label, and
 * SetRepLabelAndZstackLink turns those groups into the RepLabel and ZstackLink maps. ExpandImage3D
 * and OrExpandImage3D run one expansion pass per threshold from GenerateThresholdList, highest
 * first. FillUp copies the image and maps and boxes every internal contour. FillUpInRegion draws
 * each contour with SetContour, fills it and absorbs same-stack labels, and
 * UpdateFeature2DInFillUp then prunes and recomputes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenCvSharp;
using OpenCvSharp.Blob;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using System.Runtime.InteropServices;
using System.Windows.Media.Media3D;

namespace Welbetor.LS.ICM.Analysis.ImageProcessing
{
    /// <summary>
    /// 画像処理を行うクラス
    /// </summary>
    public partial class ImageProcessor
    {
        /// <summary>
        /// In-Focusのほうの2D画像を画像処理して3次元の各輝点に2D画像のラベルを割り当てたラベル画像を作る
        /// </summary>
        /// <param name="img">処理対象の3次元画像</param>
        /// <param name="z">処理対象の番号(z方向のスタックの原点)</param>
        /// <param name="minRectDic">key : 2DラベルのID<br/> 
        /// value : InFocus画像における左上(最小X,最小Y) 右下(最大X,最大Y) の点</param>
        /// <param name="zStack3D">Z方向の幅を持つ3次元ラベル領域の辞書<br/>
        /// key : 2Dラベル <br/>
        /// value : key番目のラベル領域と同一である3次元ラベル領域のリスト</param>
        unsafe private void CreateIplImageWith2DLabel(ref OcvImageData img, int z, Dictionary<uint, MinRect> minRectDic, ref Dictionary<uint, List<LabelInfo>> zStack3D)
        {
            // 2Dからラベルを割り当てて3次元画像を作る
            // 入力画像は元の2D画像がそのままコピーされているので、そこにラベル画像を書き込んでいく
            // 黒く塗りつぶされた画像作成
            var iplInfocus = img.OImage[z];
            // Splits every 2D label in slice z into its connected pieces and writes a new, compact
            // numbering into a zeroed output of the same size. IDs are visited in ascending order.
            // Each ID's first piece is numbered by its position in that order (i0 + 1), and every
            // further piece takes the next number after the count of IDs. Example: IDs 5, 7, 9
            // with ID 7 in two pieces give 1, then 2 and 4, then 3. Every ID must already have a
            // list in zStack3D.
            var iplOut = Cv.CreateImage(new CvSize(iplInfocus.Width, iplInfocus.Height), BitDepth.F32, 1);
            // Pixels not covered by any piece stay 0, which FillUpInRegion later treats as empty.
            iplOut.SetZero();

            // imgにアクセスするためのポインタの取得
            int i2Dstep = iplInfocus.WidthStep;
            // Input pixels are read as 32-bit unsigned labels of 4 bytes each, hence the minX * 4
            // byte offsets below.
            byte* p2DImage = iplInfocus.ImageDataPtr;
            byte* pOut = iplOut.ImageDataPtr;


            // key : IDの値（sortedでキーが昇順に並ぶ）
            // value : key番目の輝点の最小と最大の(x,y)
            SortedList<uint, MinRect> minRectSortedList
                = new System.Collections.Generic.SortedList<uint, MinRect>(minRectDic);
            // Counter for extra pieces. It starts at the number of IDs, so numbers given to extra
            // pieces never collide with the i0 + 1 range.
            uint nCount = (uint)minRectSortedList.Count;

            // IDの小さい順から行う
            for (int i0 = 0; i0 < minRectSortedList.Count; i0++)
            {
                // The bounding box is inclusive at both ends, so the crop is (maxX - minX + 1) by
                // (maxY - minY + 1).
                uint ID = minRectSortedList.Keys[i0];
                int minX = minRectSortedList.Values[i0].MinX;
                int maxX = minRectSortedList.Values[i0].MaxX;
                int minY = minRectSortedList.Values[i0].MinY;
                int maxY = minRectSortedList.Values[i0].MaxY;

                // 元画像
                // 輝点部分が切り取られた部分画像
                // この部分画像に対してblob解析をかけて、
                // 3次元のラベル画像に焼き直す
                byte* pImg = p2DImage + minY * i2Dstep + minX * 4;

                // pImgの画像から輝点部分だけ取り出して切り取る画像の作成
                IplImage iplImgBlob = Cv.CreateImage(new CvSize(maxX - minX + 1, maxY - minY + 1), BitDepth.U8, 1);


                // 切り取る画像アクセスのためのポインタの取得
                int stepBlob = iplImgBlob.WidthStep;
                int widthBlob = iplImgBlob.Width;
                int heightBlob = iplImgBlob.Height;
                byte* pImgBlob = iplImgBlob.ImageDataPtr;

                // 切り取る操作
                for (int y = 0; y < heightBlob; y++)
                {
                    // Each crop row is rebuilt from the matching input row. Pixels equal to ID
                    // become 255, and everything else, including other labels inside the box,
                    // becomes 0, so blob labelling sees only this ID.
                    uint* pLine = (uint*)pImg;

                    for (int x = 0; x < widthBlob; x++)
                    {
                        uint value = pLine[x];
                        pImgBlob[x] = value == ID ? (byte)255 : (byte)0;
                    }

                    // Both pointers advance by their own row stride, since the 32-bit input and
                    // the 8-bit crop have different steps.
                    pImg += i2Dstep;
                    pImgBlob += stepBlob;
                }


                // 切り取った画像に対してblob解析を行う
                IplImage iplImgBlobOut = Cv.CreateImage(new CvSize(widthBlob, heightBlob), BitDepth.F32, 1);
                CvBlobs blob = new CvBlobs();
                // Labels the 8-bit mask into iplImgBlobOut, giving each connected piece of ID its
                // own blob with a crop-relative box and label value.
                blob.Label(iplImgBlob, iplImgBlobOut);
                // The mask is not needed once labelling has filled iplImgBlobOut and blob.
                iplImgBlob.Dispose();

                int stepBlobOut = iplImgBlobOut.WidthStep;
                byte* pImgBlobOut = iplImgBlobOut.ImageDataPtr;


                // blob.Values holds one entry per connected piece. loopCount only tracks whether
                // the current piece is the first one enumerated, which keeps the slot tied to the
                // ID's position; later pieces are numbered past nCount.
                int loopCount = 0;
                foreach (var item in blob.Values)
                {
                    // 2Dの画像であれば一つのラベルに対して複数個の3次元blobとしたほうが処理がしやすいので場合分けする
                    uint newId;
                    if (loopCount == 0)
                    {
                        // 分割された小さい画像について、輝点部分が一つの場合といくつかに分かれている場合で場合分け

                        // 一つの場合は、使用されていない最小のラベル番号（=minRectの順番に対応させる）
                        newId = (uint)(i0 + 1);
                    }
                    else
                    {
                        // mRect全体をblob解析した結果と違って複数個に分かれている場合、
                        // ラベルが他のものと重複してしまうので、違うラベルをつける
                        nCount++;
                        newId = nCount;
                    }

                    // iplImgBlobOutの中でMinMax(X,Y)を取得する
                    uint blobMinX = item.MinX;
                    uint blobMaxX = item.MaxX;
                    uint blobMinY = item.MinY;
                    uint blobMaxY = item.MaxY;
                    // label is the value this piece carries in iplImgBlobOut. Only those pixels
                    // are copied, so another piece sharing the same box is not overwritten.
                    uint label = item.Label;

                    // blob解析をした部分画像の左上を起点とした部分を参照できるポインタを取得する
                    byte* pStart2DBlob = pImgBlobOut + stepBlobOut * blobMinY;

                    // 元画像と同サイズの画像に値を出力
                    byte* pStart2D = pOut + (minY + blobMinY) * i2Dstep + minX * 4;
                    // Copies the piece row by row inside its own box. x stays crop-relative, and
                    // the output row pointer already starts at column minX, so x * 4 lands on
                    // image column minX + x.
                    for (uint y = blobMinY; y <= blobMaxY; y++)
                    {
                        uint* pLine = (uint*)pStart2DBlob;
                        uint* pLineBlob = (uint*)pStart2D;

                        for (uint x = blobMinX; x <= blobMaxX; x++)
                        {
                            uint value = *((uint*)((byte*)pLine + x * 4));
                            // Matching pixels receive newId as raw 32-bit integer bits in the F32
                            // image, the same way labels are read back elsewhere as uint.
                            if (value == label)
                            {
                                *((int*)((byte*)pLineBlob + x * 4)) = (int)( newId );
                            }
                        }

                        pStart2DBlob += stepBlobOut;
                        pStart2D += i2Dstep;
                    }

                    // The new piece is identified by slice and new number. Its features are stored
                    // with the crop origin because the blob's coordinates are relative to the
                    // crop.
                    LabelInfo labelInfo = new LabelInfo(z, newId);

                    img.Feature2D.SetBlobFeature(labelInfo, item, (uint)minX, (uint)minY);
                    // Groups the piece under its original 2D ID. SetRepLabelAndZstackLink later
                    // makes the first entry added to each list the representative.
                    zStack3D[ID].Add(labelInfo);

                    loopCount++;
                }


                // Both native objects are freed for each ID before the next crop is made.
                iplImgBlobOut.Dispose();
                blob.Dispose();
            }


            // 画像の入れ替え(参照渡しで画像を操作しているため注意)
            img.OImage[z].Dispose();
            // The old slice image is disposed and replaced, so OImage[z] now holds the renumbered
            // pieces used by the statistics call that follows.
            img.OImage[z] = iplOut;

            // 入れたデータに対して統計データを取る
            img.Feature2D.SetAreaSumXYZ(img.OImage[z], z);
        }


        /// <summary>
        /// 各2Dの輝点にラベルIDを付与して、2Dに割り当てられたLabelIDとスタックするLabelIDの組の対応と、
        /// スタックした座標に対応するLabelIDの組の対応を登録する。
        /// </summary>
        /// <param name="img"></param>
        /// <param name="zStack3D"></param>
        private void SetRepLabelAndZstackLink(ref OcvImageData img, Dictionary<uint, List<LabelInfo>> zStack3D)
        {
            // 最新のzStack3Dから必要な情報を追加する
            foreach (var labelGroup in zStack3D.Values)
            {
                // 代表ラベルの取得
                LabelInfo repLabel = labelGroup.First();

                // 代表ラベルとZStackに含まれるラベルをリンク付する
                img.ZstackLink[repLabel] = labelGroup;

                // スタックリストを代表ラベルで管理する
                for (int i = 0; i < labelGroup.Count; i++)
                {
                    // Points every label of each group to the group's first entry and stores the
                    // group under that entry. RepLabel then maps member to representative, and
                    // ZstackLink maps representative to the whole group, itself included. The
                    // stored list is the same object as in zStack3D. An empty group makes First
                    // throw InvalidOperationException. A label in two groups ends with the
                    // representative of whichever group is enumerated last.
                    img.RepLabel[labelGroup[i]] = repLabel;
                }
            }
        }



        /// <summary>
        /// D1&D2で、LensのExtract時の輝点の拡張処理を3D画像に対して行う
        /// </summary>
        /// <param name="src">
        /// src - 処理する3次元画像
        /// </param>
        /// <param name="expandArea">
        /// expandArea - 物理層をまたがってスタックしたラベルIDの領域
        /// </param>
        /// <param name="threshold">
        /// thresholdは拡張領域として認めるしきい値
        /// </param>
        /// <param name="iteration">
        /// iterationは拡張実行回数
        /// 拡張する際のしきい値を段階的に変化させるためのもの
        /// </param>
        /// <param name="mode">
        /// modeによって逐次優先(濃い場所から拡張して、次に薄い場所拡張する)と同時拡張
        /// (濃淡に関わらず同時に拡張していく)を選択
        /// </param>
        /// <returns></returns>
        public IImageData ExpandImage3D(
            IImageData src, IImageData expandArea, double threshold, int iteration, bool mode)
        {
            // Expands the labelled regions of src through a descending sequence of thresholds on
            // expandArea. Both inputs must be F32, or ArgumentException is thrown. Each pass
            // thresholds expandArea, splits the result into regions and expands the previous
            // result into them, so higher-valued areas are offered before lower ones.
            if( src == null || src.Type != ImageType.F32 )
            {
                throw new System.ArgumentException( "Invalid Parameter", "src" );
            }
            if( expandArea == null || expandArea.Type != ImageType.F32 )
            {
                throw new System.ArgumentException( "Invalid Parameter", "expandArea" );
            }

            // thresholdを上限として拡張領域に含まれる画素値を基準に拡張処理を実行するようにする。
            var index = GenerateThresholdList( src, expandArea, threshold, iteration );
            // array[0] is the caller's image and array[i + 1] is the result of pass i.
            // GenerateThresholdList returns at least one threshold, so the returned element is
            // always a pass result, never array[0].
            var array = new IImageData[index.Length + 1];
            array[0] = src;
            for( int i = 0; i < index.Length; i++ )
            {
                // 更新する対象の画素値(正確には以上)
                var th = index[i];

                // 画素値が、指定したthreshold以上の領域を対象に拡張領域の判定をおこなう
                var thresholded = Threshold( expandArea, th );
                IImageData automation;
                try
                {
                    // The thresholded image is released in finally whether or not splitting
                    // succeeds; only the split result is kept.
                    automation = DivideEachRegion( thresholded );
                }
                catch( AbortedException ex )
                {
                    throw ex;
                } finally {
                    ReleaseIImageData( thresholded );
                }

                try
                {
                    // Each pass reads the previous result. Afterwards the split regions are
                    // released, and so is the previous result unless it is array[0], which belongs
                    // to the caller.
                    array[i + 1] = ExpandRegion3D( array[i], automation, mode );
                } catch( AbortedException ex)
                {
                    throw ex;
                }finally
                {
                    ReleaseIImageData( automation );
                    // 最初以外は途中計算の結果なので不必要
                    if( i != 0 )
                    {
                        ReleaseIImageData( array[i] );
                    }
                }
            }

            // Returns the result of the last, lowest threshold; every earlier pass result has
            // already been released.
            return array[index.Length];
        }


        /// <summary>
        /// 拡張処理に使うしきい値を、拡張領域の画素値のヒストグラムが
        /// 均等に分かれるように求め、高い順に並べて返す
        /// </summary>
        /// <param name="src"></param>
        /// <param name="expandArea"></param>
        /// <param name="threshold"></param>
        /// <param name="n"></param>
        /// <returns></returns>
        unsafe private double[] GenerateThresholdList(IImageData src, IImageData expandArea, double threshold, int n)
        {
            // Picks up to n thresholds that split the counted expandArea pixels into roughly equal
            // shares and returns them highest first. n below 1 is rejected. n of 1 returns just
            // threshold without reading either image.
            if (n < 1)
                throw new System.ArgumentException("Invalid Parameter", "n");

            if (n == 1)
                return new double[] { threshold };

            // Both inputs are used as OcvImageData. src is read as a 32-bit label image, and
            // expandArea as float values.
            var srcOK = src as OcvImageData;
            var expandAreaOK = expandArea as OcvImageData;
            int width = expandAreaOK.Width;
            int height = expandAreaOK.Height;
            int num = expandAreaOK.NumImages;

            // ヒストグラムを作る
            double[] histgram = new double[65536];

            // 全体画素数(終了判定用)
            int sum = 0;

            for (int i = 0; i < num; i++)
            {
                var srcImg = expandAreaOK.OImage[i];
                byte* pSrc = srcImg.ImageDataPtr;
                int srcStep = srcImg.WidthStep;

                var labelImg = srcOK.OImage[i];
                byte* pLabel = labelImg.ImageDataPtr;
                int labelStep = labelImg.WidthStep;

                for (int y = 0; y < height; y++)
                {
                    float* pSrcLine = (float*)pSrc;
                    uint* pLabelLine = (uint*)pLabel;

                    for (int x = 0; x < width; x++)
                    {
                        // ラベルで切る
                        uint labelColor = pLabelLine[x];
                        // Only pixels that src leaves unlabelled (0 or uint.MaxValue) are counted;
                        // any labelled pixel is skipped.
                        if (labelColor != uint.MinValue && labelColor != uint.MaxValue)
                            continue;

                        float pV = pSrcLine[x];
                        // Values must be above threshold and below 65536 to fit a bin. The bin is
                        // the value truncated to an integer, so 130.7 counts in bin 130.
                        if (threshold < pV && pV < 65536)
                        {
                            histgram[(int)pV]++;
                            sum++;
                        }
                    }

                    pSrc += srcStep;
                    pLabel += labelStep;
                }
            }


            // ヒストグラムを閾値の数で平均にスプレッドしていく
            double circleSum = 0;
            // 最初の閾値はこのヒストグラムの場合1/nにならないことが出てくるから
            // 最初から定義しておく
            HashSet<double> ths = new HashSet<double>() { threshold };
            // level counts thresholds placed so far, starting at 1 for threshold itself.
            // equalizeRatio is the cumulative count that must be passed to place the next one.
            int level = 1;
            // sum / n is integer division taken before multiplying by level, so with sum 10 and n
            // 4 the targets are 2, 4 and 6. If sum is 0, every bin is empty and only threshold is
            // returned.
            double equalizeRatio = sum / n * level;
            // Scanning starts at the bin holding threshold, since values just above a fractional
            // threshold fall into it.
            for (int i = (int)threshold; i < 65536; i++)
            {
                if (histgram[i] == 0.0)
                    continue;

                circleSum += histgram[i];

                // 繰り上がりした値をループで処理して足りない閾値を補う
                while (circleSum > equalizeRatio && level < n)
                {
                    // One bin can pass several targets. Each adds the same value, and the HashSet
                    // keeps only one, so fewer than n thresholds can come back. Example: sum 100
                    // and n 4 give targets 25, 50 and 75. A cumulative 30 at bin 120 adds 120,
                    // then a cumulative 80 at bin 150 passes both 50 and 75, giving {threshold,
                    // 120, 150}.
                    ths.Add(i);
                    level++;
                    equalizeRatio = sum / n * level;
                }

                // Stops once n thresholds have been counted.
                if (level >= n)
                    break;
            }

            double[] ret = ths.ToArray();
            // 高い値から区切りたいのでソートをかける
            Array.Sort(ret, (x, y) => y.CompareTo(x));
            // Sorted descending so callers apply the highest threshold first.
            return ret;
        }



        /// <summary>
        /// ExorImage3D では同時拡張を行ったが、同時に拡張出来ないことがわかった。
        /// そこで逐次拡張にする。
        /// 
        /// D1&D2で、LensのExtract時の輝点の拡張処理を3D画像に対して行う
        /// </summary>
        /// <param name="src">
        /// src - 処理する3次元画像
        /// </param>
        /// <param name="expandArea">
        /// expandArea - 物理層をまたがってスタックしたラベルIDの領域
        /// </param>
        /// <param name="threshold">
        /// thresholdは拡張領域として認めるしきい値
        /// </param>
        /// <param name="iteration">
        /// iterationは拡張実行回数
        /// 拡張する際のしきい値を段階的に変化させるためのもの
        /// </param>
        /// <param name="mode">
        /// modeによって逐次優先(濃い場所から拡張して、次に薄い場所拡張する)と同時拡張
        /// (濃淡に関わらず同時に拡張していく)を選択
        /// </param>
        /// <returns></returns>
        public IImageData OrExpandImage3D( 
            IImageData src, IImageData expandArea, double threshold, int iteration, bool mode )
        {
            // Uses the same validation, threshold list and pass chain as ExpandImage3D, but each
            // pass calls OrExpandRegion3D. The caller's src is never released, and each
            // intermediate pass result is released once the next one exists.
            if( src == null || src.Type != ImageType.F32 )
            {
                throw new System.ArgumentException( "Invalid Parameter", "src" );
            }
            if( expandArea == null || expandArea.Type != ImageType.F32 )
            {
                throw new System.ArgumentException( "Invalid Parameter", "expandArea" );
            }
            var index = GenerateThresholdList( src, expandArea, threshold, iteration );
            var array = new IImageData[index.Length + 1];
            array[0] = src;
            for( int i = 0; i < index.Length; i++ )
            {
                // thresholdを上限として拡張領域に含まれる画素値を基準に拡張処理を実行するようにする。
                var th = index[i];
                // 拡張領域のみ
                var thresholded = Threshold( expandArea, th );
                IImageData thresholdArea;
                try
                {
                    thresholdArea = DivideEachRegion( thresholded );
                }
                catch( AbortedException ex )
                {
                    throw ex;
                } finally {
                    ReleaseIImageData( thresholded );
                }

                try
                {
                    array[i + 1] = OrExpandRegion3D( array[i], thresholdArea, mode );
                }
                catch( AbortedException ex )
                {
                    throw ex;
                } finally
                {
                    ReleaseIImageData( thresholdArea );
                    // 最初以外は途中計算の結果なので不必要
                    if( i != 0 )
                    {
                        ReleaseIImageData( array[i] );
                    }
                }
            }

            return array[index.Length];
        }




        /// <summary>
        /// 領域の穴埋め処理を　3次元画像に対して行う。
        /// </summary>
        /// <param name="src">
        /// src - 処理する3次元画像
        /// </param>
        /// <returns></returns>
        public IImageData FillUp(IImageData src)
        {
            // 返却用のデータの作成
            IImageData dst;
            // Allocates an F32 output of src's size and fills holes into it. An AbortedException
            // releases the output before being rethrown; on success the caller owns the returned
            // image.
            dst = CreateIImageData(ImageType.F32, src.Width, src.Height, src.NumImages);


            try
            {
                // 穴埋めの処理
                FillUp(src, dst);
            }
            catch (AbortedException ex)
            {
                // 失敗したら出力したものは開放して例外出す
                ReleaseIImageData(dst);
                throw ex;
            }



            return dst;
        }


        /// <summary>
        /// 穴埋めの処理
        /// 注意：穴(Hole)が外部の真っ暗な部分に接する形でできている場合、
        /// 内部に光輝点部分があったらそこから外部の穴の部分を全部塗りに行くので
        /// 空洞となってしまう。
        /// 外部にあるかどうかを判定する処理は行っていない。
        /// </summary>
        /// <param name="src"></param>
        /// <param name="dst"></param>
        public void FillUp(IImageData src, IImageData dst)
        {
            // 入力チェック
            if (src == null || src.Type != ImageType.F32)
            {
                throw new System.ArgumentException("Invalid Parameter", "src");
            }
            if (dst == null || dst.Type != ImageType.F32)
            {
                throw new System.ArgumentException("Invalid Parameter", "dst");
            }

            // Both images, already checked as F32, are used as OcvImageData. dst gets a copy of
            // every slice and its own RepLabel and ZstackLink collections, so entries removed
            // while filling leave src's maps intact. The lists held as ZstackLink values are the
            // same objects as in src.
            OcvImageData orgImg = src as OcvImageData;
            OcvImageData fillUpImg = dst as OcvImageData;

            // 2D画像そのままの値をセットする
            for (int z = 0; z < orgImg.OImage.Count; z++)
            {
                Cv.Copy(orgImg.OImage[z], fillUpImg.OImage[z]);
            }

            // 拡張前のラベル情報を引き継ぐ
            fillUpImg.Feature2D = orgImg.Feature2D.Clone();
            fillUpImg.RepLabel = new SortedList<LabelInfo, LabelInfo>(orgImg.RepLabel);
            fillUpImg.ZstackLink = new SortedList<LabelInfo, List<LabelInfo>>(orgImg.ZstackLink);

            // Hole contours are read from src's features, while the fill itself updates dst's
            // clone.
            OcvImageDataFeature2D feature2D = orgImg.Feature2D;

            List<HoleInfo> holeInfoList = new List<HoleInfo>();             // 穴の情報を保持するリスト
            List<LabelInfo> updateLabelInfo = new List<LabelInfo>();        // 穴が存在するLabelInfoのリスト

            // Only labels with at least one internal contour are listed for updating. Each of
            // their contours becomes one HoleInfo carrying its index j and bounding box.
            for (int i = 0; i < feature2D.LabelInfoList.Count; i++)
            {
                LabelInfo labelInfo = feature2D.LabelInfoList[i];
                List<List<Point3D>> repContourList
                    = feature2D.BlobsInternalContourPolygon[labelInfo];

                if (repContourList.Count == 0)
                    continue;

                updateLabelInfo.Add(labelInfo);

                for (int j = 0; j < repContourList.Count; j++)
                {
                    // 各holeの開始座標と終了座標を求める
                    List<Point3D> contourSingle = repContourList[j];
                    int minX, maxX, minY, maxY;
                    // The box starts at the first point. The else-if is enough because a point
                    // below the current minimum cannot also exceed the maximum, which started at
                    // or above it.
                    minX = maxX = (int)contourSingle[0].X;
                    minY = maxY = (int)contourSingle[0].Y;
                    for (int k = 1; k < contourSingle.Count; k++)
                    {
                        int
                            x = (int)contourSingle[k].X,
                            y = (int)contourSingle[k].Y;

                        if (minX > x)
                            minX = x;
                        else if (maxX < x)
                            maxX = x;

                        if (minY > y)
                            minY = y;
                        else if (maxY < y)
                            maxY = y;
                    }


                    holeInfoList.Add(new HoleInfo(labelInfo, j, minX, maxX, minY, maxY));
                }

            }


            // Fills all collected holes in dst and updates its features and label maps.
            FillUpInRegion(ref fillUpImg, holeInfoList, updateLabelInfo);
        }



        //----------------------------------------------------------------------------

        /// <summary>
        /// 任意の領域の穴埋め
        /// </summary>
        /// <param name="img">処理対象の3次元画像</param>
        /// <param name="holeInfoList">穴埋め処理を行う輝点の一覧</param>
        /// <param name="updateLabelInfo">穴埋めによって特徴量を更新するLabelInfoの一覧</param>
        unsafe private void FillUpInRegion(ref OcvImageData img, List<HoleInfo> holeInfoList, List<LabelInfo> updateLabelInfo)
        {
            // Fills each hole of a label. The contour is drawn into a zeroed byte mask sized to
            // the hole's box, interior cells are found by scanning rows left to right, and each
            // empty interior pixel (0 or uint.MaxValue) gets the owner's ID. A pixel with another
            // label is taken over only when that label has the same representative, that is, it
            // lies in the same z-stack; such labels are collected for removal. Features gain every
            // filled pixel in image coordinates, and the map updates are applied at the end.
            OcvImageDataFeature2D feature2D = img.Feature2D;

            // 各ラベル番号ごとにholeを埋めることを考えて
            // ソートする
            holeInfoList.Sort();

            // 穴埋めによって取り込まれて削除されるLabelInfo
            HashSet<LabelInfo> removedLabelInfo = new HashSet<LabelInfo>();
            // key : 代表ラベル
            // value : 削除されるZStack内のラベルと、代表ラベル自体が削除されるかどうか
            Dictionary<LabelInfo, Tuple<HashSet<LabelInfo>, bool>> removedZStack = new Dictionary<LabelInfo, Tuple<HashSet<LabelInfo>, bool>>();

            // 輪郭を書き込む画像の余白
            int margin = 0;
            // With margin 0 the mask matches the hole box exactly, and contours are drawn without
            // offset.
            int offset = margin / 2;

            for (int k = 0; k < holeInfoList.Count; k++)
            {
                LabelInfo labelInfo = holeInfoList[k].labelInfo;
                int z = labelInfo.Z;
                uint ID = labelInfo.Label2D;
                int minX = holeInfoList[k].minX;
                int minY = holeInfoList[k].minY;
                int holeID = holeInfoList[k].holeID;
                // Contour points are in image coordinates. Converting them with the box corner and
                // closing the loop turns them into mask coordinates for SetContour.
                List<Point3D> contour = feature2D.BlobsInternalContourPolygon[labelInfo][holeID];
                LabelInfo repLabel = img.RepLabel[labelInfo];
                PointInt[] contourList = ConvertContourList(contour, minX, minY, true);

                int width = holeInfoList[k].width;
                int height = holeInfoList[k].height;
                int maskWidth = width + margin;
                int maskHeight = height + margin;
                int maskSize = maskWidth * maskHeight;

                // 穴の輪郭を書き込むための画像
                IntPtr maskHandle = Marshal.AllocHGlobal(maskSize);
                // Native buffer of maskSize bytes with row stride maskWidth. It is cleared to 0
                // because SetContour and the scan below read 0 as unvisited, 1 as contour and 255
                // as interior side.
                byte* pMask = (byte*)maskHandle.ToPointer();
                for (int i = 0; i < maskSize; i++)
                {
                    pMask[i] = 0;
                }

                SetContour(contourList, pMask, maskWidth, maskHeight, offset, offset);

                int step = img.OImage[z].WidthStep;
                // Starts at image row minY + 1 and column minX, matching mask row 1, so pLine[x]
                // is image column minX + x.
                byte* pImg = img.OImage[z].ImageDataPtr + (minY + 1) * step + minX * 4;

                // Rows 0 and height - 1 and columns 0 and width - 1 are not scanned. Column 0 can
                // still seed column 1, because the scan reads the left neighbour.
                for (int y = 1; y < height - 1; y++)
                {
                    byte* pMaskLine = pMask + y * maskWidth + 1;
                    uint* pLine = (uint*)pImg;

                    // Interior spreads rightwards. A 0 cell whose left neighbour is 255 becomes
                    // 255, so each run started by a separator mark continues until a contour cell
                    // (1) stops it. Example: a row 1, 255, 0, 0, 1 becomes 1, 255, 255, 255, 1.
                    for (int x = 1; x < width - 1; x++)
                    {
                        // 左隣が穴の内部で、未処理の画素なら穴の内部とする
                        if (*(pMaskLine - 1) == 255 && *pMaskLine == 0)
                        {
                            *pMaskLine = 255;
                        }

                        if (*pMaskLine == 255)
                        {
                            uint value = pLine[x];
                            // 0 and uint.MaxValue count as empty. Such pixels are filled with ID,
                            // and the owner's area and coordinate sums grow by one pixel.
                            if (value == 0u || value == uint.MaxValue)
                            {
                                // 空いている画素を埋める
                                pLine[x] = ID;
                                feature2D.BlobsArea[labelInfo]++;
                                feature2D.BlobsSumX[labelInfo] += x + minX;
                                feature2D.BlobsSumY[labelInfo] += y + minY;
                                feature2D.BlobsSumZ[labelInfo] += z;
                            }
                            else if (value != ID)
                            {
                                // 穴の中にある別ラベルが同じZStackに属していれば取り込む
                                LabelInfo innerLabel = new LabelInfo(z, value);
                                // Any other value must be a label registered for this slice, or
                                // the RepLabel lookup throws KeyNotFoundException.
                                LabelInfo innerRepLabel = img.RepLabel[innerLabel];
                                // The same representative means the same z-stack, so the inner
                                // piece merges into the owner. A label from another stack is left
                                // in place.
                                if (repLabel.Equals(innerRepLabel))
                                {
                                    pLine[x] = ID;
                                    feature2D.BlobsArea[labelInfo]++;
                                    feature2D.BlobsSumX[labelInfo] += x + minX;
                                    feature2D.BlobsSumY[labelInfo] += y + minY;
                                    feature2D.BlobsSumZ[labelInfo] += z;

                                    // The absorbed label is recorded once and grouped under its
                                    // representative, so UpdateFeature2DInFillUp can rebuild that
                                    // stack.
                                    removedLabelInfo.Add(innerLabel);
                                    if (removedZStack.ContainsKey(innerRepLabel))
                                    {
                                        removedZStack[innerRepLabel].Item1.Add(innerLabel);
                                    }
                                    else
                                    {
                                        HashSet<LabelInfo> removedSet = new HashSet<LabelInfo>() { innerLabel };
                                        removedZStack[innerRepLabel] = new Tuple<HashSet<LabelInfo>, bool>(removedSet, false);
                                    }

                                    // 代表ラベル自体が取り込まれた場合は記録しておく
                                    if (innerLabel.Equals(innerRepLabel) && !removedZStack[innerRepLabel].Item2)
                                    {
                                        // Tuple is immutable, so the flag is set by replacing the
                                        // entry while keeping its set. It becomes true when the
                                        // absorbed label is the representative itself, which means
                                        // the owner is not its own stack's representative.
                                        removedZStack[innerRepLabel] = new Tuple<HashSet<LabelInfo>, bool>(removedZStack[innerRepLabel].Item1, true);
                                    }
                                }
                            }
                        }

                        pMaskLine++;
                    }

                    pImg += step;
                }

                // Freed after each hole, before the next mask is allocated.
                Marshal.FreeHGlobal(maskHandle);
            }

            ///////////////////////////////////////////////////////////////////////////////////
            // 領域の穴埋め処理で生じたLabelInfoに対するfeature2D情報の更新
            UpdateFeature2DInFillUp(ref img, updateLabelInfo, removedLabelInfo, removedZStack);
        }




        //----------------------------------------------------------------------------



        /// <summary>
        /// handleExternalHole系統の関数で使う
        ///
        /// 2D画像に対して、
        /// ポリゴン処理を行った結果の多角形を画像に書き出す
        /// 時計回りか反時計回りかで最後のループの挙動が異なる
        /// </summary>
        /// <param name="contourList"></param>
        /// <param name="imagePointer"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="offsetWidth"></param>
        /// <param name="offsetHeight"></param>
        unsafe private void SetContour(PointInt[] contourList, byte* imagePointer, int width, int height, int offsetWidth, int offsetHeight)
        {
            // Rasterises a closed polygon into a byte mask. Each cell on the walk is set to 1, and
            // the neighbour on one side is set to 255. That side is the travel direction turned a
            // quarter turn from +x toward +y, so moving right marks the row below and moving down
            // marks the column to the left. FillUpInRegion then spreads 255 rightwards to reach
            // the interior. contourList arrives closed from ConvertContourList, with its first
            // point repeated at the end.
            PointInt from = contourList.First();

            // Pointer to the first point. The mask stride is width, and the offsets shift the
            // polygon inside the mask.
            byte* imgPtr = imagePointer + (from.Y + offsetHeight) * width + from.X + offsetWidth;
            // Index k holds the offset of direction code (3 - k) mod 8, so raising k lowers the
            // code by one.
            int[] neighbors = { width - 1, width, width + 1, 1, -width + 1, -width, -width - 1, -1 };
            // Direction codes are indexed as code[dx + 1, dy + 1], with dy positive downwards: 0
            // right, 1 down-right, 2 down, 3 down-left, 4 left, 5 up-left, 6 up, 7 up-right, and
            // 255 for no move.
            byte[,] code = new byte[3, 3] {
                    { 5, 4, 3 },
                    { 6, 255, 2 },
                    { 7, 0, 1 }
            };

            // Seeds the cell below the start as interior, in line with the first step being
            // treated as arriving from the left.
            imgPtr[width] = 255;

            int x = 1,
                y = 0;
            byte fcode;

            // The previous move is taken to be rightwards for the first vertex, so fcode starts at
            // 0.
            fcode = code[x + 1, y + 1];

            for (int points = 1; points < contourList.Length; points++)
            {
                PointInt to = contourList[points];

                int
                    dif_x = to.X - from.X,
                    dif_y = to.Y - from.Y;

                // Each segment is walked in unit steps of sign(dx) and sign(dy).
                x = dif_x == 0 ? 0 : dif_x > 0 ? 1 : -1;
                y = dif_y == 0 ? 0 : dif_y > 0 ? 1 : -1;

                // d is the pointer change for one step along the segment.
                int d = y * width + x;

                var code2 = code[x + 1, y + 1];

                int
                    ch_x = from.X,
                    ch_y = from.Y;
                *imgPtr = 1; // fからtoへの移動を行うにあたり、separatorを端に見立てる

                // i is the code of the reversed previous move. A previous code 4 gives 8, which
                // the modulo below treats as 0.
                int
                    i = fcode > 4 ? fcode - 4 : fcode + 4;


                // The sweep visits end + 1 cells, from code i - 1 down to code2, the outgoing
                // direction, and turns only cells still 0 into 255, so contour cells are kept.
                // Example: right after right gives i 4 and end 3, marking codes 3, 2, 1 and 0.
                // Those are the three cells below plus the next cell to the right, which the walk
                // sets to 1 once it steps onto it.
                int end = (code2 < i ? i - code2 : i + 8 - code2) - 1;
                for (int j = 0; j <= end; j++)
                {
                    byte* tmpImg = imgPtr + neighbors[(12 - i + j) % neighbors.Length];

                    if (*tmpImg == 0)
                        *tmpImg = 255;
                }

                ch_x += x;
                ch_y += y;
                // Moves onto the first cell of the segment. The loops below mark cells up to but
                // not including to, which gets its 1 at the start of the next segment.
                imgPtr = imgPtr + d;

                // どの移動かによって処理が変わることに注意
                if (x == 0) // 上下移動-------------------------------------------------------
                {
                    // Vertical move: the separator is the horizontal neighbour on the marked side,
                    // left when moving down and right when moving up.
                    byte* sepa = imgPtr - y;


                    while (ch_y != to.Y)
                    {
                        *imgPtr = 1;
                        *sepa = 255;

                        ch_y += y;
                        imgPtr += d;
                        sepa += d;
                    }
                }
                else if (y == 0) // 左右移動-----------------------------------------------------
                {
                    // Horizontal move: the separator is the row below when moving right and the
                    // row above when moving left.
                    byte* sepa = imgPtr + x * width;


                    while (ch_x != to.X)
                    {
                        *imgPtr = 1;
                        *sepa = 255;

                        ch_x += x;
                        imgPtr += d;
                        sepa += d;
                    }
                }
                else // 斜め移動----------------------------------------------------------------
                {
                    // 2つのセパレータのどちらが重要かは、
                    // xとyが正負で異なるかで判定できる
                    byte* sepa = x * y == 1 ? imgPtr - y : imgPtr + x * width;


                    // Diagonal move: the separator chosen above is the horizontal neighbour when
                    // dx and dy share a sign and the vertical neighbour otherwise, both on the
                    // marked side. This loop stops as soon as either coordinate reaches to.
                    while (ch_x != to.X && ch_y != to.Y)
                    {
                        *imgPtr = 1;
                        *sepa = 255;

                        ch_x += x;
                        ch_y += y;
                        imgPtr += d;
                        sepa += d;
                    }


                }

                // The outgoing code becomes the incoming code for the next vertex sweep.
                fcode = code2;
                from = to;

            }
        }



        /// <summary>
        /// holeExtNearest関連で使われ
        /// ポリゴン作成直後は
        /// 座標系が入力画像と同じポインタ移動になっているので
        /// ループして、座標系を切り取ってから処理を施した画像の座標系にする
        /// </summary>
        /// <param name="point3D"></param>
        /// <param name="offsetX"></param>
        /// <param name="offsetY"></param>
        /// <param name="loopMode"></param>
        /// <returns></returns>
        private PointInt[] ConvertContourList(List<Point3D> point3D, int offsetX, int offsetY, bool loopMode)
        {
            // Shifts each point by the offset, truncating X and Y to int, and with loopMode
            // appends the first point again to close the polygon. Example: (10,5), (12,5), (12,7)
            // with offset (10,5) and loopMode give (0,0), (2,0), (2,2), (0,0). An empty list with
            // loopMode throws when point3D[0] is read.
            int length = loopMode ? point3D.Count + 1 : point3D.Count;
            PointInt[] pointInt = new PointInt[length];

            for (int i = 0; i < point3D.Count; i++)
            {
                pointInt[i].X = (int)point3D[i].X - offsetX;
                pointInt[i].Y = (int)point3D[i].Y - offsetY;
            }

            if (loopMode)
            {
                pointInt[length - 1].X = (int)point3D[0].X - offsetX;
                pointInt[length - 1].Y = (int)point3D[0].Y - offsetY;
            }

            return pointInt;
        }


        /// <summary>
        /// handlerExternalHole関連の関数だけで使う関数
        ///
        /// 穴埋めの為に画像に書き込んだことで、
        /// 変化する可能性がある値のみ計算しなおす
        /// </summary>
        unsafe private void UpdateFeature2DInFillUp(ref OcvImageData img, List<LabelInfo> updateLabelInfo, HashSet<LabelInfo> removedLabelInfo, Dictionary<LabelInfo, Tuple<HashSet<LabelInfo>, bool>> removedZStack)
        {
            // Applies the fill's bookkeeping. Absorbed labels leave LabelInfoList and the feature
            // tables, and their z-stacks are rebuilt without them, with a new representative
            // chosen when the old one was absorbed. Each hole owner still present then has its
            // internal contours recomputed. When nothing was absorbed, only the contour update
            // runs.
            OcvImageDataFeature2D feature2D = img.Feature2D;

            if (removedLabelInfo.Count != 0)
            {  // 削除すべきlabelInfoがあったら
               // LabelInfoListの削除
                var tmpLabelInfoList = new List<LabelInfo>(feature2D.LabelInfoList.Count - removedLabelInfo.Count);

                // Keeps the surviving labels in their original order.
                for (int i = 0; i < feature2D.LabelInfoList.Count; i++)
                {
                    LabelInfo labelInfo = feature2D.LabelInfoList[i];

                    if (removedLabelInfo.Contains(labelInfo) == false)
                    {
                        tmpLabelInfoList.Add(labelInfo);
                    }
                }
                feature2D.UpdateLabelInfoList(tmpLabelInfoList);


                // feature2Dからの削除
                var removedLabelInfoList = removedLabelInfo.ToList();
                feature2D.RemoveFeature2D(removedLabelInfoList);



                // ZstackLinkとRepLabelの更新
                foreach (var pair in removedZStack)
                {
                    // key is the representative, and values are the labels absorbed from its
                    // stack.
                    var key = pair.Key; // φ
                    var values = pair.Value.Item1;  // σ

                    // 現在のzStackList[φの総数]が、φから見たZStackの総数
                    var newZstackList = new List<LabelInfo>();
                    // The member list is rebuilt rather than edited, so a list object shared with
                    // another image keeps its contents.
                    List<LabelInfo> member = img.ZstackLink[key];

                    // ZStackLinkから削除するラベルを探して、
                    // RepLabelからも削除して、
                    // 新しいzStackListを作る
                    for (int z = 0; z < member.Count; z++)
                    {
                        var ZstackLabel = member[z];

                        if (values.Contains(ZstackLabel))
                        {
                            // Absorbed labels also lose their RepLabel entry.
                            img.RepLabel.Remove(ZstackLabel);
                        }
                        else
                        {
                            newZstackList.Add(ZstackLabel);
                        }
                    }

                    // 代表ラベル自体が削除された場合は
                    // 新しい代表ラベルに切り替える操作を行う
                    if (pair.Value.Item2)
                    {
                        // The first surviving member becomes the representative. At least one
                        // member must survive, or reading index 0 throws.
                        var newRepLabel = newZstackList[0];

                        for (int i = 0; i < newZstackList.Count; i++)
                        {
                            img.RepLabel[newZstackList[i]] = newRepLabel;
                        }

                        // The list moves to the new key, and the old representative's entry is
                        // removed.
                        img.ZstackLink[newRepLabel] = newZstackList;
                        img.ZstackLink.Remove(key);

                    }
                    else
                    {
                        // 新しいzStackListを登録する
                        img.ZstackLink[key] = newZstackList;
                    }
                }
            }


            // updateLabelInfoの更新
            foreach (var labelInfo in updateLabelInfo)
            {
                // Owners that were themselves absorbed by another hole are skipped.
                if (removedLabelInfo.Contains(labelInfo))
                    continue;

                int z = labelInfo.Z;
                uint ID = labelInfo.Label2D;

                // blob計算し直し
                // まだ、切り取って毎回作成するコードは
                // オーバーヘッド量大きいが
                // ここでは穴埋めを行う領域が複数ある場合などに再実行される作業なので
                // 工数が十分に小さいだろうと判断し、
                // 作成とは異なるメソッドにしている
                uint
                    minX = feature2D.BlobsMinX[labelInfo],
                    maxX = feature2D.BlobsMaxX[labelInfo],
                    minY = feature2D.BlobsMinY[labelInfo],
                    maxY = feature2D.BlobsMaxY[labelInfo];
                // Crops the owner's stored box and rebuilds a 0/255 mask of ID, in the same way as
                // CreateIplImageWith2DLabel, so the internal contours can be found again after the
                // fill.
                int step = img.OImage[z].WidthStep;
                byte* ptr2D = (byte*)img.OImage[z].ImageDataPtr + minY * step + minX * 4;

                var iplImgBlob0 = Cv.CreateImage(new CvSize((int)(maxX - minX) + 1, (int)(maxY - minY) + 1), BitDepth.U8, 1);


                // 切り取る画像アクセスのためのポインタの取得
                int step2 = iplImgBlob0.WidthStep;
                int widthBlob = iplImgBlob0.Width;
                int heightBlob = iplImgBlob0.Height;
                byte* pImgBlob0 = iplImgBlob0.ImageDataPtr;

                // 切り取る操作
                for (int y = 0; y < heightBlob; y++)
                {
                    uint* pLine = (uint*)ptr2D;

                    for (int x = 0; x < widthBlob; x++)
                    {
                        uint value = pLine[x];
                        pImgBlob0[x] = (Byte)(value == ID ? 255 : 0);
                    }

                    ptr2D += step;
                    pImgBlob0 += step2;
                }

                var iplBlob = Cv.CreateImage(new CvSize(widthBlob, heightBlob), BitDepth.F32, 1);
                var blob = new CvBlobs();

                // 切り取った画像に対してblob解析を行う
                blob.Label(iplImgBlob0, iplBlob);
                // Only the blob with label 1 is passed on, together with the crop origin. blob[1]
                // is read directly, so the crop must contain at least one pixel of ID.
                feature2D.UpdateEachInternalContour(labelInfo, blob[1], minX, minY);

                // All three native objects are released for each label.
                iplImgBlob0.Dispose();
                iplBlob.Dispose();
                blob.Dispose();

            }
        }



    }

}
