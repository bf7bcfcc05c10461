namespace MiraTo.Imaging.Processing {
    using System;
    /// <summary>
    /// エッジ連結処理用パラメータクラス
    /// </summary>
    public class ElinkParameter {
        public const int DEF_EDGE_TYPE     = 1;  // 検出するエッジ強度(デフォルト)
        public const int DEF_BLOCK_SIZE    = 32; // 処理ブロックサイズ(デフォルト)
        public const int MIN_BLOCK_SIZE    = 16;
        public const int MAX_BLOCK_SIZE    = 512;
        public const int DEF_FRAME_SIZE    = 4;  // 処理フレームサイズ(デフォルト)
        public const int DEF_INFLECTION    = 20; // 屈折度(デフォルト)
        public const int DEF_TABLE_LOW     = 0;  // しきい値下限(デフォルト)
        public const int MIN_TABLE_LOW     = 0;
        public const int MAX_TABLE_LOW     = 255;
        public const int DEF_TABLE_HIGH    = 128;// しきい値上限(デフォルト)
        public const int MIN_TABLE_HIGH    = 0;
        public const int MAX_TABLE_HIGH    = 255;
        public const int DEF_REPEAT        = 1;  // 繰り返し回数(デフォルト)
        public const int MIN_REPEAT        = 1;
        public const int MAX_REPEAT        = 5;
        /// <summary>
        /// デフォルトコンストラクタ
        /// </summary>
        public ElinkParameter() {
        }
        /// <summary>
        /// パラメータ付きコンストラクタ
        /// </summary>
        /// <param name="edgeType">検出するエッジ強度</param>
        /// <param name="blockSize">処理ブロックサイズ</param>
        /// <param name="frameSize">処理フレームサイズ</param>
        /// <param name="inflection">屈折度</param>
        /// <param name="tableLow">しきい値下限</param>
        /// <param name="tableHeight">しきい値上限</param>
        /// <param name="repeat">繰り返し回数</param>
        public ElinkParameter(
                            int edgeType,
                            int blockSize,
                            int frameSize,
                            int inflection,
                            int tableLow,
                            int tableHeight,
                            int repeat) {
            EdgeType      = edgeType;
            BlockSize     = blockSize;
            FrameSize     = frameSize;
            Inflection    = inflection;
            TableLow      = tableLow;
            TableHigh     = tableHeight;
            Repeat        = repeat;
        }
        /// <summary>検出するエッジ強度</summary>
        public int EdgeType {
            get {
                return iEdgeType;
            }
            set {
                iEdgeType = value;
            }
        }
        /// <summary>処理ブロックサイズ</summary>
        public int BlockSize {
            get {
                return iBlockSize;
            }
            set {
                int val = value;
                val = Math.Min(val, MAX_BLOCK_SIZE);
                val = Math.Max(val, MIN_BLOCK_SIZE);
                iBlockSize = val;
            }
        }
        /// <summary>処理フレームサイズ</summary>
        public int FrameSize {
            get {
                return iFrameSize;
            }
            set {
                iFrameSize = value;
            }
        }
        /// <summary>屈折度</summary>
        public int Inflection {
            get {
                return iInflection;
            }
            set {
                iInflection = value;
            }
        }
        /// <summary>しきい値下限</summary>
        public int TableLow {
            get {
                return iTableLow;
            }
            set {
                int val = value;
                val = Math.Min(val, MAX_TABLE_LOW);
                val = Math.Max(val, MIN_TABLE_LOW);
                iTableLow = val;
            }
        }
        /// <summary>しきい値上限</summary>
        public int TableHigh {
            get {
                return iTableHigh;
            }
            set {
                int val = value;
                val = Math.Min(val, MAX_TABLE_HIGH);
                val = Math.Max(val, MIN_TABLE_HIGH);
                iTableHigh = val;
            }
        }
        /// <summary>繰り返し回数</summary>
        public int Repeat {
            get {
                return iRepeat;
            }
            set {
                int val = value;
                val = Math.Min(val, MAX_REPEAT);
                val = Math.Max(val, MIN_REPEAT);
                iRepeat = val;
            }
        }
        /// <summary>
        /// オブジェクト同士が等しいか否かを返します。
        /// </summary>
        /// <param name="obj">比較対象のオブジェクト</param>
        /// <returns>等しければ true、等しくなければ false</returns>
        public override bool Equals(object obj) {
            bool result = false;
            if (obj is ElinkParameter) {
                ElinkParameter other = (ElinkParameter)obj;
                result = (EdgeType       == other.EdgeType)
                      && (BlockSize      == other.BlockSize)
                      && (FrameSize      == other.FrameSize)
                      && (Inflection     == other.Inflection)
                      && (TableLow       == other.TableLow)
                      && (TableHigh      == other.TableHigh)
                      && (Repeat         == other.Repeat);
            }
            return result;
        }
        /// <summary>
        /// ハッシュ値を返します。
        /// </summary>
        /// <returns>ハッシュ値</returns>
        public override int GetHashCode() {
            return EdgeType ^ (BlockSize << 2) ^ (FrameSize << 12) ^ (Inflection << 16) ^ (TableLow << 20) ^ (TableHigh << 24) ^ (Repeat << 28);
        }
        /// <summary>
        /// 各パラメータの状態を出力します。（Debug Only）
        /// </summary>
        internal void TraceParamters() {
            #if DEBUG
            if(System.Diagnostics.Debugger.IsLogging()) {
                System.Diagnostics.Debugger.Log(5, "EdgeType::GetParameter",
                                                String.Format("EdgeType = {0}\n\r",
                                                EdgeType));
                System.Diagnostics.Debugger.Log(5, "EdgeType::GetParameter",
                                                String.Format("BlockSize = {0}\n\r",
                                                BlockSize));
                System.Diagnostics.Debugger.Log(5, "EdgeType::GetParameter",
                                                String.Format("FrameSize = {0}\n\r",
                                                FrameSize));
                System.Diagnostics.Debugger.Log(5, "EdgeType::GetParameter",
                                                String.Format("Inflection = {0}\n\r",
                                                Inflection));
                System.Diagnostics.Debugger.Log(5, "EdgeType::GetParameter",
                                                String.Format("TableLow = {0}\n\r",
                                                TableLow));
                System.Diagnostics.Debugger.Log(5, "EdgeType::GetParameter",
                                                String.Format("TableHigh = {0}\n\r",
                                                TableHigh));
                System.Diagnostics.Debugger.Log(5, "EdgeType::GetParameter",
                                                String.Format("Repeat = {0}\n\r",
                                                Repeat));
            }
            #endif
        }

        /// <summary>検出するエッジ強度パラメータ値</summary>
        private int     iEdgeType           = DEF_EDGE_TYPE;
        /// <summary>処理ブロックサイズパラメータ値</summary>
        private int     iBlockSize          = DEF_BLOCK_SIZE;
        /// <summary>処理フレームサイズパラメータ値</summary>
        private int     iFrameSize          = DEF_FRAME_SIZE;
        /// <summary>屈折度パラメータ値</summary>
        private int     iInflection         = DEF_INFLECTION;
        /// <summary>しきい値下限パラメータ値</summary>
        private int     iTableLow           = DEF_TABLE_LOW;
        /// <summary>しきい値上限パラメータ値</summary>
        private int     iTableHigh          = DEF_TABLE_HIGH;
        /// <summary>繰り返し回数パラメータ値</summary>
        private int     iRepeat             = DEF_REPEAT;
    }
}
