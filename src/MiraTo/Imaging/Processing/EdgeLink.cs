namespace MiraTo.Imaging.Processing {
    using System.Drawing;
    /// <summary>
    /// エッジ連結処理クラス
    /// </summary>
    public class EdgeLink {
        /// <summary>エッジ連結処理用のパラメータを取得/設定します</summary>
        public ElinkParameter Parameter {
            // No default is assigned, so reading this before a value is set returns null.
            get {
                return parameter;
            }
            // Null is accepted here, and DoProcessing then returns false; the instance is kept by
            // reference, so later changes to it affect the next run.
            set {
                parameter = value;
            }
        }
        /// <summary>
        /// エッジ連結処理を行います。
        /// </summary>
        /// <param name="srcImage">[in] 入力画像</param>
        /// <param name="destImage">[out] 出力画像</param>
        /// <returns>成功なら true。失敗なら false</returns>
        public bool DoProcessing(VsImageData srcImage, VsImageData destImage) {
            if (parameter == null) {
                return false;
            }
            // パラメータのトレース
            parameter.TraceParamters();
            // 回路シミュレーションフィルタの実行
            return (VsiProcessing.VsiCircuitSimulationFilter(
                                            srcImage.ImageData,
                                            destImage.ImageData,
                                            new Rectangle(0, 0, srcImage.Width, srcImage.Height),
                                            parameter.BlockSize,
                                            parameter.FrameSize,
                                            parameter.Inflection,
                                            parameter.TableLow,
                                            parameter.TableHigh,
                                            parameter.Repeat,
                                            parameter.EdgeType) != 0);
        }

        /// <summary>
        /// Holds no value until Parameter is set.
        /// </summary>
        private ElinkParameter parameter;
    }
}
