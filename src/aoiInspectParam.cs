/*
 * Holds the tunable inspection thresholds as public fields with built-in defaults, and moves them
 * between those fields and an INI file through mjUtility.IniF.IniFile. Load fills the fields from
 * the sections System, Panel, Align, Layer, Short, Edge, LineWidth and LineDist. For the edge
 * thresholds it reads either per-type keys or one shared set of Edge keys, depending on whether
 * the per-type keys are present. Save writes the same sections from the fields, always using the
 * per-type key names. CopyFrom copies most fields from another instance, and the GetEdge… methods
 * return the Thin, Pad or Ground variant of an edge threshold for a given aoiEdgeType.
 */
using mjUtility.IniF;

namespace AOIKernel
{
    /// <summary>
    /// Every field starts at the default written beside it and changes only through Load, CopyFrom
    /// or direct assignment. No method in the class checks ranges, signs, or the ordering between
    /// related values.
    /// </summary>
    public class aoiInspectParam
    {

        /// <summary>
        /// Stored under [System] next to PanelAlarmDefectThd. Both are read and written as 32-bit
        /// integers, and both are among the values CopyFrom carries over.
        /// </summary>
        public int PieceAlarmDefectThd = 500;
        public int PanelAlarmDefectThd = 5000;
        /// <summary>
        /// PieceDefectThd and PieceTotalDefectThd live in [Panel]. Load and Save handle them, but
        /// CopyFrom skips both, so a copy target keeps its own values for these two fields.
        /// </summary>
        public int PieceDefectThd = 10;
        public int PieceTotalDefectThd = 100;
        /// <summary>
        /// This is the only key in [Align]. It is read and written as a double, so a fractional
        /// value set in code is passed to the INI layer as is.
        /// </summary>
        public double SearchRange = 600;// 大拼板对位搜索框范围(um)

        /// <summary>
        /// This is the first key of [Layer]. Load assigns whatever the file holds, so a 0 in the
        /// file replaces the default 100. By the comment beside the field, 0 switches this filter
        /// off.
        /// </summary>
        public double FilterSmallObjectThd = 100; // (0:禁用,>0:使用, 单位:um^2)过滤小面积不良点面积阈值, 适用于分割与正常亮度存在交集且间距很近的异常特征
        /// <summary>
        /// The five erosion counts are whole numbers read with ValueInt32. Load reads
        /// CircuitGroundErode before CircuitThinErode, the reverse of the declaration order. That
        /// has no effect, because each key is looked up by its own name.
        /// </summary>
        public int CircuitThinErode=1; // 线路层线路侵蚀圈数
        public int CircuitGroundErode=1; // 线路层地面侵蚀圈数
        public int CircuitCircleErode=1; // Circle线路层Circle侵蚀圈数
        public int CircuitRingErode=1; // Ring线路层Ring侵蚀圈数
        public int CircuitPadErode=1; // 线路层Pad侵蚀圈数
        /// <summary>
        /// Declared as int although it is a width in micrometres, so only whole micrometres can be
        /// kept, read or saved for it.
        /// </summary>
        public int CircuitBorderIgnore=10; // 线路层边缘不监测宽度(um)
        /// <summary>
        /// Absolute dark and bright limits for the circuit layer, with defaults 40 and 60. The two
        /// Rel fields below are offsets from normal brightness instead. For example, with normal
        /// brightness 50 and the default RelDown of 20, the relative dark limit is 50-20 = 30.
        /// </summary>
        public int LayerCircuitDown = 40; // (<阈值判为该异常)线路层黑色异常阈值, 若亮度不能区分mura, 暗场可增大此阈值让分割时分割掉mura
        public int LayerCircuitUp = 60; // (>阈值判为该异常)线路层白色异常阈值
        public int LayerCircuitRelDown = 20; //  面积阈值=DinThd-(TargetIntensity-Background), 线路层黑色异常相对阈值（正常亮度-此参数）
        public int LayerCircuitRelUp = 20; // 线路层白色异常相对阈值 （正常亮度+此参数）
        /// <summary>
        /// There is one general area threshold and one each for dark and bright findings. All three
        /// default to 50 and are stored as doubles, and the base-region block below repeats the
        /// same three-way split.
        /// </summary>
        public double LayerCircuitAreaThd = 50; // 线路层[用于判断面积的阈值，实时生效]
        public double LayerCircuitDownAreaThd = 50; // 线路层黑色[用于判断面积的阈值，实时生效]
        public double LayerCircuitUpAreaThd = 50; // 线路层白色[用于判断面积的阈值，实时生效]


        /// <summary>
        /// These are the no-circuit counterparts of the circuit limits above, with defaults 190 and
        /// 210 against the circuit's 40 and 60. Each set is its own field and key, and neither is
        /// derived from the other.
        /// </summary>
        public int LayerBaseDown = 190; // 无线路区域不良黑色阈值
        public int LayerBaseUp = 210; // 无线路区域白色阈值
        public int LayerBaseRelDown = 20; // 无线路区域不良黑色阈值=正常亮度-此参数
        public int LayerBaseRelUp = 20; // 无线路区域不良白色阈值=正常亮度+此参数
        /// <summary>
        /// The base-region area thresholds are read, saved and copied exactly like the circuit
        /// ones, each under its own key in [Layer].
        /// </summary>
        public double LayerBaseAreaThd = 50; // 无线路区域不良[用于判断面积的阈值，实时生效]
        public double LayerBaseDownAreaThd = 50; // 无线路区域不良黑色[用于判断面积的阈值，实时生效]
        public double LayerBaseUpAreaThd = 50; // 无线路区域不良白色[用于判断面积的阈值，实时生效]

        // 短路层参数
        public bool ShortIsEnabled = true; // 短路层是否单独分割
        /// <summary>
        /// The short-layer limits are stored in [Short] together with ShortIsEnabled. Unlike
        /// [Layer], this section has no area thresholds in this class.
        /// </summary>
        public int ShortBaseDown = 190; // 短路层不良黑色阈值
        public int ShortBaseUp = 210; // 短路层不良白色阈值
        /// <summary>
        /// By the comment, the dynamic dark limit is the background minus this value minus 5. With
        /// a background of 150 and the default 20 that gives 125, and the matching bright limit
        /// from ShortBaseRelUp is 150+20+5 = 175.
        /// </summary>
        public int ShortBaseRelDown = 20; // (<阈值判为该异常)短路层不良黑色相对阈值, 用于完全动态分割 背景-此参数-5
        public int ShortBaseRelUp = 20; // (>阈值判为该异常)短路层不良白色相对阈值 用于完全动态分割 背景+此参数+5

        /// <summary>
        /// This field is a bool and is saved in [Edge] through ValueBoolean, so only on or off is
        /// stored. The mode numbers -1 and 6 in the comment beside it cannot be held by this field.
        /// </summary>
        public bool EdgeIsAutoIntensityThd = true; // (-1:(多层联检使用)自动确定阈值分割效果更稳定 6:二值阈值)边框检测自动获取阈值
        /// <summary>
        /// EdgeIntensityThd is loaded, saved and copied even while EdgeIsAutoIntensityThd is true.
        /// Nothing here clears it or ties it to the flag.
        /// </summary>
        public int EdgeIntensityThd = 150; // 边框检测【强制】阈值, 重点搜索该亮度下的边框
        public double EdgeSearchDist = 15; // 边框检测搜索离到曝光边缘距离, 例如曝光无偏，搜索阈值=20,则只搜索到曝光边缘左右(前后)20um的异常
        // 细线路边框计算区域阈值，线路部分单边变化阈值同time_window('a'*2), 用于边框检测 细线路代表参数
        public double EdgeThinConvexDiffDistAbsThd = 8; // 细线路边缘向外变大阈值绝对值
        /// <summary>
        /// Each edge type has four distance limits: outward (Convex) and inward (Concave) change,
        /// each as an absolute value and a relative value. All four start at 8, and the matching
        /// GetEdge… method picks the Thin, Pad or Ground field by aoiEdgeType.
        /// </summary>
        public double EdgeThinConvexDiffDistRelThd = 8; // 细线路边缘向外变大阈值相对值
        public double EdgeThinConcaveDiffDistAbsThd = 8; // 细线路边缘向内变小阈值绝对值
        public double EdgeThinConcaveDiffDistRelThd = 8; // 细线路边缘向内变小阈值相对值
        /// <summary>
        /// These are the area and width cut-offs for thin-line edges, with defaults 15 and 3.
        /// GetEdgeDiffAreaThd and GetEdgeDiffWidthThd return them for aoiEdgeType.Thin.
        /// </summary>
        public double EdgeThinDiffAreaThd = 15; // 细线路边框低于此异常面积阈值直接判良
        public double EdgeThinDiffWidthThd = 3; // 细线路边框低于此异常宽度阈值直接判良
        /// <summary>
        /// There are four end-point distances per edge type. The defaults rise from Light 6 to
        /// Midium 10 to Heavy 15, and Reflex equals Light at 6. Nothing keeps that order after a
        /// Load or a direct assignment.
        /// </summary>
        public double EdgeThinFilterEndPointReflexDist = 6; // 细线路边框线头蚀距离，大于蚀刻宽度，小于最先判良的间距, 小于此值线头归为铜渣(宽错)
        public double EdgeThinFilterEndPointInferiorLightDist = 6; // 细线路边框线头轻度补线归缺角值，小于此值归为补线, 轻度补线归为缺角
        public double EdgeThinFilterEndPointInferiorMidiumDist = 10; // 细线路边框线头中度补线归缺角值
        public double EdgeThinFilterEndPointInferiorHeavyDist = 15; // 细线路边框线头重度补线归缺角值
        // Pad边框计算区域阈值，线路部分单边变化阈值同time_window('a'*2), 用于边框检测 Pad代表参数
        public double EdgePadConvexDiffDistAbsThd = 8; // 单个Pad边缘向外变大阈值绝对值
        /// <summary>
        /// The Pad group mirrors the Thin group field for field, with the same defaults. It adds
        /// EdgePadIsPadAutoOffset, which has no Thin or Ground counterpart.
        /// </summary>
        public double EdgePadConvexDiffDistRelThd = 8; // 单个Pad边缘向外变大阈值相对值
        public double EdgePadConcaveDiffDistAbsThd = 8; // 单个Pad边缘向内变小阈值绝对值
        public double EdgePadConcaveDiffDistRelThd = 8; // 单个Pad边缘向内变小阈值相对值
        /// <summary>
        /// These are the Pad area and width cut-offs returned for aoiEdgeType.Pad. Their defaults
        /// of 15 and 3 match the Thin and Ground groups.
        /// </summary>
        public double EdgePadDiffAreaThd = 15; // 单个Pad边框低于此异常面积阈值直接判良
        public double EdgePadDiffWidthThd = 3; // 单个Pad边框边框低于此异常宽度阈值直接判良
        public double EdgePadFilterEndPointReflexDist = 6; // Pad边框线头蚀距离，大于蚀刻宽度，小于最先判良的间距, 小于此值归为铜渣
        public double EdgePadFilterEndPointInferiorLightDist = 6; // Pad边框线头轻度补线归缺角值，小于此值归为补线, 轻度补线归为缺角
        public double EdgePadFilterEndPointInferiorMidiumDist = 10; // Pad边框线头中度补线归缺角值
        public double EdgePadFilterEndPointInferiorHeavyDist = 15; // Pad边框线头重度补线归缺角值
        /// <summary>
        /// This is the only boolean inside the per-type edge groups. The per-type branch of Load
        /// reads it from the key EdgePadIsPadAutoOffset, and the shared-key branch reads it from
        /// EdgeIsPadAutoOffset.
        /// </summary>
        public bool EdgePadIsPadAutoOffset = true; // 该参数为了补偿Pad全身有均匀的缩小或放大, 从而计算差异出现异常的问题, 具体见MIL_Edge_Done接口
        // 整体地面界边框线计算区域阈值，用于边框检测 细线路代表参数
        public double EdgeGroundConvexDiffDistAbsThd = 8; // 地面界边框边缘变大阈值绝对值
        /// <summary>
        /// The Ground group is the third set. Every GetEdge… method returns it for any aoiEdgeType
        /// value other than Thin or Pad.
        /// </summary>
        public double EdgeGroundConvexDiffDistRelThd = 8; // 地面界边框边缘变大阈值相对值
        public double EdgeGroundConcaveDiffDistAbsThd = 8; // 地面界边框边缘变小阈值绝对值
        public double EdgeGroundConcaveDiffDistRelThd = 8; // 地面界边框边缘变小阈值相对值
        public double EdgeGroundDiffAreaThd = 15; // 地面界边框低于此异常面积阈值直接判良
        public double EdgeGroundDiffWidthThd = 3; // 地面界边框边框低于此异常宽度阈值直接判良
        /// <summary>
        /// The Ground end-point distances use the same defaults as Thin and Pad (6, 6, 10, 15), so
        /// all three types behave alike until one of them is changed.
        /// </summary>
        public double EdgeGroundFilterEndPointReflexDist = 6; // 地面界边框线头蚀距离，大于蚀刻宽度，小于最先判良的间距, 小于此值归为铜渣(宽错)
        public double EdgeGroundFilterEndPointInferiorLightDist = 6; // 地面界边框线头轻度补线归缺角值，小于此值归为补线, 轻度补线归为缺角
        public double EdgeGroundFilterEndPointInferiorMidiumDist = 10; // 地面界边框线头中度补线归缺角值
        public double EdgeGroundFilterEndPointInferiorHeavyDist = 15; // 地面界边框线头重度补线归缺角值

        /// <summary>
        /// The line-width settings live in [LineWidth]. As with the edge flag, only a bool is
        /// stored here, and the mode numbers in the comment cannot be held by this field.
        /// </summary>
        public bool LineWidthIsAutoIntensityThd = true; // (-1:(多层联检使用) 自动确定阈值分割效果更稳定1:(单层检使用) 选择阈值分割，如果当前是二值图像请用6分割 阈值分割)线宽计算自动获取阈值
        public int LineWidthIntensityThd = 150; // 阈值
        public double LineWidthEdgeSearchDist = 15; // 边框检测搜索离到曝光边缘距离
        /// <summary>
        /// With the defaults 0.5 and 1.6, the thinning and thickening ratios sit on either side of
        /// 1.0. These are independent fields, and no check keeps Down below Up.
        /// </summary>
        public double LineWidthDiffRatioDown = 0.5; // 急剧变细判对角线区域
        public double LineWidthDiffRatioUp = 1.6; // 急剧变粗判缺角区域
        public double LineWidthFillWidthDiffRatioDown = 0.5; // 变细估蚀判据
        public double LineWidthFilterNormalDist = 6; // 例如G1设备中，设备自动蚀刻，蚀距需要是蚀刻标准偏差的3倍, 若=0.5，蚀刻-3倍曝光精度，即蚀距为0.5+3*4=12.5
        /// <summary>
        /// The default equals LineWidthFilterNormalDist (6), but the two are separate fields and
        /// keys, so changing one does not move the other.
        /// </summary>
        public double LineWidthFilterAlarmDist = 6; // 用于报警的蚀距，线宽极限异常

        /// <summary>
        /// [LineDist] holds the spacing counterparts of the LineWidth settings, with the same
        /// defaults. It also has LineDistFillWidthMinValue, which the LineWidth group does not
        /// have.
        /// </summary>
        public bool LineDistIsAutoIntensityThd = true; //(-1:(多层联检使用) 自动确定阈值分割效果更稳定1:(单层检使用) 选择阈值分割，如果当前是二值图像请用6分割 阈值分割)间距计算自动获取阈值
        public int LineDistIntensityThd = 150; // 阈值
        public double LineDistEdgeSearchDist = 15; // 边框检测搜索离到曝光边缘距离
        public double LineDistDiffRatioDown = 0.5; // 急剧变宽判偏细区域
        public double LineDistDiffRatioUp = 1.6; // 急剧变窄判偏粗区域
        public double LineDistFillWidthDiffRatioDown = 0.5; // 缺铜估蚀判据
        /// <summary>
        /// This absolute value sits beside the ratio LineDistFillWidthDiffRatioDown, with a default
        /// of 10. Like the ratio, it is loaded, saved and copied under its own key.
        /// </summary>
        public double LineDistFillWidthMinValue = 10; //  缺铜绝对阈值
        public double LineDistFilterNormalDist = 6; // 正常过滤蚀距，如果根据蚀刻数据库设置了蚀距，则蚀距需要大于该值
        /// <summary>
        /// The default equals LineDistFilterNormalDist at 6. The comment on that field expects an
        /// etch distance from the database to exceed it, but this class does not compare the two.
        /// </summary>
        public double LineDistFilterAlarmDist = 6; // 极限蚀距，低于该值直接缺铜异常, 小于该范围蚀刻设备自动报警或剔除






        /// <summary>
        /// Returns false only when IniFile.Load fails. In that case it returns before touching any
        /// field, so the object keeps its earlier values. Otherwise it overwrites every field from
        /// the file, section by section, and returns true. How a missing section or key is handled,
        /// and what value it yields, is decided by IniFile and SectionData rather than here.
        /// </summary>
        public bool Load(string file)
        {
            // A new IniFile is created for each call, so nothing from an earlier Load stays in it.
            var aoi_inspect_param_ini = new mjUtility.IniF.IniFile();
            if (aoi_inspect_param_ini.Load(file) == false)
            {
                return false;
            }
            // Each section is fetched once into a local and then indexed by key name. Key names
            // match the field names, except in the shared-key branch of the Edge section.
            SectionData aoi_inspect_param_system_section = aoi_inspect_param_ini["System"];
            PieceAlarmDefectThd = aoi_inspect_param_system_section["PieceAlarmDefectThd"].ValueInt32;
            PanelAlarmDefectThd = aoi_inspect_param_system_section["PanelAlarmDefectThd"].ValueInt32;
            // Both Panel keys are read here, even though CopyFrom later leaves them out.
            var aoi_inspect_param_panel_section = aoi_inspect_param_ini["Panel"];
            PieceDefectThd = aoi_inspect_param_panel_section["PieceDefectThd"].ValueInt32;
            PieceTotalDefectThd = aoi_inspect_param_panel_section["PieceTotalDefectThd"].ValueInt32;
            var aoi_inspect_param_align_section = aoi_inspect_param_ini["Align"];
            SearchRange = aoi_inspect_param_align_section["SearchRange"].ValueDouble;
            // The Layer section covers both the circuit and base regions. Its keys are read in an
            // order that differs from the field declarations, which does not matter because each
            // lookup is by name.
            var aoi_inspect_param_layer_section = aoi_inspect_param_ini["Layer"];
            FilterSmallObjectThd = aoi_inspect_param_layer_section["FilterSmallObjectThd"].ValueDouble;
            CircuitGroundErode = aoi_inspect_param_layer_section["CircuitGroundErode"].ValueInt32;
            CircuitThinErode = aoi_inspect_param_layer_section["CircuitThinErode"].ValueInt32;
            CircuitCircleErode = aoi_inspect_param_layer_section["CircuitCircleErode"].ValueInt32;
            CircuitRingErode = aoi_inspect_param_layer_section["CircuitRingErode"].ValueInt32;
            CircuitPadErode = aoi_inspect_param_layer_section["CircuitPadErode"].ValueInt32;
            CircuitBorderIgnore = aoi_inspect_param_layer_section["CircuitBorderIgnore"].ValueInt32;
            LayerCircuitDown = aoi_inspect_param_layer_section["LayerCircuitDown"].ValueInt32;
            LayerCircuitUp = aoi_inspect_param_layer_section["LayerCircuitUp"].ValueInt32;
            LayerCircuitRelDown = aoi_inspect_param_layer_section["LayerCircuitRelDown"].ValueInt32;
            LayerCircuitRelUp = aoi_inspect_param_layer_section["LayerCircuitRelUp"].ValueInt32;
            LayerCircuitAreaThd = aoi_inspect_param_layer_section["LayerCircuitAreaThd"].ValueDouble;
            LayerCircuitDownAreaThd = aoi_inspect_param_layer_section["LayerCircuitDownAreaThd"].ValueDouble;
            LayerCircuitUpAreaThd = aoi_inspect_param_layer_section["LayerCircuitUpAreaThd"].ValueDouble;
            LayerBaseDown = aoi_inspect_param_layer_section["LayerBaseDown"].ValueInt32;
            LayerBaseUp = aoi_inspect_param_layer_section["LayerBaseUp"].ValueInt32;
            LayerBaseRelDown = aoi_inspect_param_layer_section["LayerBaseRelDown"].ValueInt32;
            LayerBaseRelUp = aoi_inspect_param_layer_section["LayerBaseRelUp"].ValueInt32;
            LayerBaseAreaThd = aoi_inspect_param_layer_section["LayerBaseAreaThd"].ValueDouble;
            LayerBaseDownAreaThd = aoi_inspect_param_layer_section["LayerBaseDownAreaThd"].ValueDouble;
            LayerBaseUpAreaThd = aoi_inspect_param_layer_section["LayerBaseUpAreaThd"].ValueDouble;
            var aoi_inspect_param_short_section = aoi_inspect_param_ini["Short"];
            // ShortIsEnabled is read as a boolean first. The four short-layer limits are read
            // whether it is true or false.
            ShortIsEnabled = aoi_inspect_param_short_section["ShortIsEnabled"].ValueBoolean;
            ShortBaseDown = aoi_inspect_param_short_section["ShortBaseDown"].ValueInt32;
            ShortBaseUp = aoi_inspect_param_short_section["ShortBaseUp"].ValueInt32;
            ShortBaseRelDown = aoi_inspect_param_short_section["ShortBaseRelDown"].ValueInt32;
            ShortBaseRelUp = aoi_inspect_param_short_section["ShortBaseRelUp"].ValueInt32;
            var aoi_inspect_param_edge_section = aoi_inspect_param_ini["Edge"];
            // The edge flag, the fixed threshold and the search distance use the same key names in
            // both edge layouts, so they are read before the layout test.
            EdgeIsAutoIntensityThd = aoi_inspect_param_edge_section["EdgeIsAutoIntensityThd"].ValueBoolean;
            EdgeIntensityThd = aoi_inspect_param_edge_section["EdgeIntensityThd"].ValueInt32;
            EdgeSearchDist = aoi_inspect_param_edge_section["EdgeSearchDist"].ValueDouble;
            //原来的是：EdgeConvexDiffDistAbsThd等，为了向前兼容做判断
            if (aoi_inspect_param_edge_section.IsKeyExists("EdgeThinConvexDiffDistAbsThd"))
            {
                // This is the per-type layout, chosen because the key EdgeThinConvexDiffDistAbsThd
                // exists. Each of Thin, Pad and Ground reads its own keys. Only that one key is
                // tested, and all the other per-type keys are read without their own existence
                // checks.
                EdgeThinConvexDiffDistAbsThd = aoi_inspect_param_edge_section["EdgeThinConvexDiffDistAbsThd"].ValueDouble;
                EdgeThinConvexDiffDistRelThd = aoi_inspect_param_edge_section["EdgeThinConvexDiffDistRelThd"].ValueDouble;
                EdgeThinConcaveDiffDistAbsThd = aoi_inspect_param_edge_section["EdgeThinConcaveDiffDistAbsThd"].ValueDouble;
                EdgeThinConcaveDiffDistRelThd = aoi_inspect_param_edge_section["EdgeThinConcaveDiffDistRelThd"].ValueDouble;
                EdgeThinDiffAreaThd = aoi_inspect_param_edge_section["EdgeThinDiffAreaThd"].ValueDouble;
                EdgeThinDiffWidthThd = aoi_inspect_param_edge_section["EdgeThinDiffWidthThd"].ValueDouble;
                EdgeThinFilterEndPointReflexDist = aoi_inspect_param_edge_section["EdgeThinFilterEndPointReflexDist"].ValueDouble;
                EdgeThinFilterEndPointInferiorLightDist = aoi_inspect_param_edge_section["EdgeThinFilterEndPointInferiorLightDist"].ValueDouble;
                EdgeThinFilterEndPointInferiorMidiumDist = aoi_inspect_param_edge_section["EdgeThinFilterEndPointInferiorMidiumDist"].ValueDouble;
                EdgeThinFilterEndPointInferiorHeavyDist = aoi_inspect_param_edge_section["EdgeThinFilterEndPointInferiorHeavyDist"].ValueDouble;
                EdgePadConvexDiffDistAbsThd = aoi_inspect_param_edge_section["EdgePadConvexDiffDistAbsThd"].ValueDouble;
                EdgePadConvexDiffDistRelThd = aoi_inspect_param_edge_section["EdgePadConvexDiffDistRelThd"].ValueDouble;
                EdgePadConcaveDiffDistAbsThd = aoi_inspect_param_edge_section["EdgePadConcaveDiffDistAbsThd"].ValueDouble;
                EdgePadConcaveDiffDistRelThd = aoi_inspect_param_edge_section["EdgePadConcaveDiffDistRelThd"].ValueDouble;
                EdgePadDiffAreaThd = aoi_inspect_param_edge_section["EdgePadDiffAreaThd"].ValueDouble;
                EdgePadDiffWidthThd = aoi_inspect_param_edge_section["EdgePadDiffWidthThd"].ValueDouble;
                EdgePadFilterEndPointReflexDist = aoi_inspect_param_edge_section["EdgePadFilterEndPointReflexDist"].ValueDouble;
                EdgePadFilterEndPointInferiorLightDist = aoi_inspect_param_edge_section["EdgePadFilterEndPointInferiorLightDist"].ValueDouble;
                EdgePadFilterEndPointInferiorMidiumDist = aoi_inspect_param_edge_section["EdgePadFilterEndPointInferiorMidiumDist"].ValueDouble;
                EdgePadFilterEndPointInferiorHeavyDist = aoi_inspect_param_edge_section["EdgePadFilterEndPointInferiorHeavyDist"].ValueDouble;
                // The Pad auto-offset flag is read between the Pad and Ground groups, under its
                // per-type name.
                EdgePadIsPadAutoOffset = aoi_inspect_param_edge_section["EdgePadIsPadAutoOffset"].ValueBoolean;
                EdgeGroundConvexDiffDistAbsThd = aoi_inspect_param_edge_section["EdgeGroundConvexDiffDistAbsThd"].ValueDouble;
                EdgeGroundConvexDiffDistRelThd = aoi_inspect_param_edge_section["EdgeGroundConvexDiffDistRelThd"].ValueDouble;
                EdgeGroundConcaveDiffDistAbsThd = aoi_inspect_param_edge_section["EdgeGroundConcaveDiffDistAbsThd"].ValueDouble;
                EdgeGroundConcaveDiffDistRelThd = aoi_inspect_param_edge_section["EdgeGroundConcaveDiffDistRelThd"].ValueDouble;
                EdgeGroundDiffAreaThd = aoi_inspect_param_edge_section["EdgeGroundDiffAreaThd"].ValueDouble;
                EdgeGroundDiffWidthThd = aoi_inspect_param_edge_section["EdgeGroundDiffWidthThd"].ValueDouble;
                EdgeGroundFilterEndPointReflexDist = aoi_inspect_param_edge_section["EdgeGroundFilterEndPointReflexDist"].ValueDouble;
                EdgeGroundFilterEndPointInferiorLightDist = aoi_inspect_param_edge_section["EdgeGroundFilterEndPointInferiorLightDist"].ValueDouble;
                EdgeGroundFilterEndPointInferiorMidiumDist = aoi_inspect_param_edge_section["EdgeGroundFilterEndPointInferiorMidiumDist"].ValueDouble;
                EdgeGroundFilterEndPointInferiorHeavyDist = aoi_inspect_param_edge_section["EdgeGroundFilterEndPointInferiorHeavyDist"].ValueDouble;
            }
            else
            {
                // This is the shared-key layout. One set of Edge keys, such as
                // EdgeConvexDiffDistAbsThd, is read three times, so Thin, Pad and Ground all get
                // the same values. For example, EdgeConvexDiffDistAbsThd = 5 makes
                // GetEdgeConvexDiffDistAbsThd return 5 for every edge type.
                EdgeThinConvexDiffDistAbsThd = aoi_inspect_param_edge_section["EdgeConvexDiffDistAbsThd"].ValueDouble;
                EdgeThinConvexDiffDistRelThd = aoi_inspect_param_edge_section["EdgeConvexDiffDistRelThd"].ValueDouble;
                EdgeThinConcaveDiffDistAbsThd = aoi_inspect_param_edge_section["EdgeConcaveDiffDistAbsThd"].ValueDouble;
                EdgeThinConcaveDiffDistRelThd = aoi_inspect_param_edge_section["EdgeConcaveDiffDistRelThd"].ValueDouble;
                EdgeThinDiffAreaThd = aoi_inspect_param_edge_section["EdgeDiffAreaThd"].ValueDouble;
                EdgeThinDiffWidthThd = aoi_inspect_param_edge_section["EdgeDiffWidthThd"].ValueDouble;
                EdgeThinFilterEndPointReflexDist = aoi_inspect_param_edge_section["EdgeFilterEndPointReflexDist"].ValueDouble;
                EdgeThinFilterEndPointInferiorLightDist = aoi_inspect_param_edge_section["EdgeFilterEndPointInferiorLightDist"].ValueDouble;
                EdgeThinFilterEndPointInferiorMidiumDist = aoi_inspect_param_edge_section["EdgeFilterEndPointInferiorMidiumDist"].ValueDouble;
                EdgeThinFilterEndPointInferiorHeavyDist = aoi_inspect_param_edge_section["EdgeFilterEndPointInferiorHeavyDist"].ValueDouble;
                // The Pad group is filled from the same shared keys that were just read for Thin.
                EdgePadConvexDiffDistAbsThd = aoi_inspect_param_edge_section["EdgeConvexDiffDistAbsThd"].ValueDouble;
                EdgePadConvexDiffDistRelThd = aoi_inspect_param_edge_section["EdgeConvexDiffDistRelThd"].ValueDouble;
                EdgePadConcaveDiffDistAbsThd = aoi_inspect_param_edge_section["EdgeConcaveDiffDistAbsThd"].ValueDouble;
                EdgePadConcaveDiffDistRelThd = aoi_inspect_param_edge_section["EdgeConcaveDiffDistRelThd"].ValueDouble;
                EdgePadDiffAreaThd = aoi_inspect_param_edge_section["EdgeDiffAreaThd"].ValueDouble;
                EdgePadDiffWidthThd = aoi_inspect_param_edge_section["EdgeDiffWidthThd"].ValueDouble;
                EdgePadFilterEndPointReflexDist = aoi_inspect_param_edge_section["EdgeFilterEndPointReflexDist"].ValueDouble;
                EdgePadFilterEndPointInferiorLightDist = aoi_inspect_param_edge_section["EdgeFilterEndPointInferiorLightDist"].ValueDouble;
                EdgePadFilterEndPointInferiorMidiumDist = aoi_inspect_param_edge_section["EdgeFilterEndPointInferiorMidiumDist"].ValueDouble;
                EdgePadFilterEndPointInferiorHeavyDist = aoi_inspect_param_edge_section["EdgeFilterEndPointInferiorHeavyDist"].ValueDouble;
                // In this layout the Pad auto-offset flag has its own key name,
                // EdgeIsPadAutoOffset, not the per-type name.
                EdgePadIsPadAutoOffset = aoi_inspect_param_edge_section["EdgeIsPadAutoOffset"].ValueBoolean;
                // The Ground group again reads the shared keys. After this branch the three groups
                // are identical until one of them is edited.
                EdgeGroundConvexDiffDistAbsThd = aoi_inspect_param_edge_section["EdgeConvexDiffDistAbsThd"].ValueDouble;
                EdgeGroundConvexDiffDistRelThd = aoi_inspect_param_edge_section["EdgeConvexDiffDistRelThd"].ValueDouble;
                EdgeGroundConcaveDiffDistAbsThd = aoi_inspect_param_edge_section["EdgeConcaveDiffDistAbsThd"].ValueDouble;
                EdgeGroundConcaveDiffDistRelThd = aoi_inspect_param_edge_section["EdgeConcaveDiffDistRelThd"].ValueDouble;
                EdgeGroundDiffAreaThd = aoi_inspect_param_edge_section["EdgeDiffAreaThd"].ValueDouble;
                EdgeGroundDiffWidthThd = aoi_inspect_param_edge_section["EdgeDiffWidthThd"].ValueDouble;
                EdgeGroundFilterEndPointReflexDist = aoi_inspect_param_edge_section["EdgeFilterEndPointReflexDist"].ValueDouble;
                EdgeGroundFilterEndPointInferiorLightDist = aoi_inspect_param_edge_section["EdgeFilterEndPointInferiorLightDist"].ValueDouble;
                EdgeGroundFilterEndPointInferiorMidiumDist = aoi_inspect_param_edge_section["EdgeFilterEndPointInferiorMidiumDist"].ValueDouble;
                EdgeGroundFilterEndPointInferiorHeavyDist = aoi_inspect_param_edge_section["EdgeFilterEndPointInferiorHeavyDist"].ValueDouble;
            }
            // LineWidth and LineDist are read after Edge, whichever Edge branch was taken.
            var aoi_inspect_param_line_width_section = aoi_inspect_param_ini["LineWidth"];
            LineWidthIsAutoIntensityThd = aoi_inspect_param_line_width_section["LineWidthIsAutoIntensityThd"].ValueBoolean;
            LineWidthIntensityThd = aoi_inspect_param_line_width_section["LineWidthIntensityThd"].ValueInt32;
            LineWidthEdgeSearchDist = aoi_inspect_param_line_width_section["LineWidthEdgeSearchDist"].ValueDouble;
            LineWidthDiffRatioDown = aoi_inspect_param_line_width_section["LineWidthDiffRatioDown"].ValueDouble;
            LineWidthDiffRatioUp = aoi_inspect_param_line_width_section["LineWidthDiffRatioUp"].ValueDouble;
            LineWidthFillWidthDiffRatioDown = aoi_inspect_param_line_width_section["LineWidthFillWidthDiffRatioDown"].ValueDouble;
            LineWidthFilterNormalDist = aoi_inspect_param_line_width_section["LineWidthFilterNormalDist"].ValueDouble;
            LineWidthFilterAlarmDist = aoi_inspect_param_line_width_section["LineWidthFilterAlarmDist"].ValueDouble;
            // The LineDist keys are read in declaration order and include
            // LineDistFillWidthMinValue.
            var aoi_inspect_param_line_dist_section = aoi_inspect_param_ini["LineDist"];
            LineDistIsAutoIntensityThd = aoi_inspect_param_line_dist_section["LineDistIsAutoIntensityThd"].ValueBoolean;
            LineDistIntensityThd = aoi_inspect_param_line_dist_section["LineDistIntensityThd"].ValueInt32;
            LineDistEdgeSearchDist = aoi_inspect_param_line_dist_section["LineDistEdgeSearchDist"].ValueDouble;
            LineDistDiffRatioDown = aoi_inspect_param_line_dist_section["LineDistDiffRatioDown"].ValueDouble;
            LineDistDiffRatioUp = aoi_inspect_param_line_dist_section["LineDistDiffRatioUp"].ValueDouble;
            LineDistFillWidthDiffRatioDown = aoi_inspect_param_line_dist_section["LineDistFillWidthDiffRatioDown"].ValueDouble;
            LineDistFillWidthMinValue = aoi_inspect_param_line_dist_section["LineDistFillWidthMinValue"].ValueDouble;
            LineDistFilterNormalDist = aoi_inspect_param_line_dist_section["LineDistFilterNormalDist"].ValueDouble;
            LineDistFilterAlarmDist = aoi_inspect_param_line_dist_section["LineDistFilterAlarmDist"].ValueDouble;

            // This line is reached only after every section has been read.
            return true;
        }

        /// <summary>
        /// Builds a new IniFile from the fields alone, without reading the target file first, so
        /// the saved IniFile holds only these keys. It uses the same sections and the per-type key
        /// names, so a file loaded in the shared-key layout is written back in the per-type layout
        /// and takes the per-type branch on its next Load. Returns whatever IniFile.Save returns.
        /// </summary>
        public bool Save(string file)
        {
            var aoi_inspect_param_ini = new mjUtility.IniF.IniFile();
            SectionData aoi_inspect_param_system_section = aoi_inspect_param_ini["System"];
            aoi_inspect_param_system_section["PieceAlarmDefectThd"].ValueInt32 = PieceAlarmDefectThd;
            aoi_inspect_param_system_section["PanelAlarmDefectThd"].ValueInt32 = PanelAlarmDefectThd;
            var aoi_inspect_param_panel_section = aoi_inspect_param_ini["Panel"];
            aoi_inspect_param_panel_section["PieceDefectThd"].ValueInt32 = PieceDefectThd;
            aoi_inspect_param_panel_section["PieceTotalDefectThd"].ValueInt32 = PieceTotalDefectThd;
            var aoi_inspect_param_align_section = aoi_inspect_param_ini["Align"];
            // SearchRange is written as a double into [Align], matching how Load reads it.
            aoi_inspect_param_align_section["SearchRange"].ValueDouble = SearchRange;
            var aoi_inspect_param_layer_section = aoi_inspect_param_ini["Layer"];
            aoi_inspect_param_layer_section["FilterSmallObjectThd"].ValueDouble = FilterSmallObjectThd;
            aoi_inspect_param_layer_section["CircuitGroundErode"].ValueInt32 = CircuitGroundErode;
            aoi_inspect_param_layer_section["CircuitThinErode"].ValueInt32 = CircuitThinErode;
            aoi_inspect_param_layer_section["CircuitCircleErode"].ValueInt32 = CircuitCircleErode;
            aoi_inspect_param_layer_section["CircuitRingErode"].ValueInt32 = CircuitRingErode;
            aoi_inspect_param_layer_section["CircuitPadErode"].ValueInt32 = CircuitPadErode;
            aoi_inspect_param_layer_section["CircuitBorderIgnore"].ValueInt32 = CircuitBorderIgnore;
            aoi_inspect_param_layer_section["LayerCircuitDown"].ValueInt32 = LayerCircuitDown;
            aoi_inspect_param_layer_section["LayerCircuitUp"].ValueInt32 = LayerCircuitUp;
            aoi_inspect_param_layer_section["LayerCircuitRelDown"].ValueInt32 = LayerCircuitRelDown;
            aoi_inspect_param_layer_section["LayerCircuitRelUp"].ValueInt32 = LayerCircuitRelUp;
            aoi_inspect_param_layer_section["LayerCircuitAreaThd"].ValueDouble = LayerCircuitAreaThd;
            aoi_inspect_param_layer_section["LayerCircuitDownAreaThd"].ValueDouble = LayerCircuitDownAreaThd;
            aoi_inspect_param_layer_section["LayerCircuitUpAreaThd"].ValueDouble = LayerCircuitUpAreaThd;
            aoi_inspect_param_layer_section["LayerBaseDown"].ValueInt32 = LayerBaseDown;
            aoi_inspect_param_layer_section["LayerBaseUp"].ValueInt32 = LayerBaseUp;
            aoi_inspect_param_layer_section["LayerBaseRelDown"].ValueInt32 = LayerBaseRelDown;
            aoi_inspect_param_layer_section["LayerBaseRelUp"].ValueInt32 = LayerBaseRelUp;
            aoi_inspect_param_layer_section["LayerBaseAreaThd"].ValueDouble = LayerBaseAreaThd;
            aoi_inspect_param_layer_section["LayerBaseDownAreaThd"].ValueDouble = LayerBaseDownAreaThd;
            aoi_inspect_param_layer_section["LayerBaseUpAreaThd"].ValueDouble = LayerBaseUpAreaThd;
            var aoi_inspect_param_short_section = aoi_inspect_param_ini["Short"];
            // ShortIsEnabled is written as a boolean, together with the four limits, whatever its
            // value.
            aoi_inspect_param_short_section["ShortIsEnabled"].ValueBoolean = ShortIsEnabled;
            aoi_inspect_param_short_section["ShortBaseDown"].ValueInt32 = ShortBaseDown;
            aoi_inspect_param_short_section["ShortBaseUp"].ValueInt32 = ShortBaseUp;
            aoi_inspect_param_short_section["ShortBaseRelDown"].ValueInt32 = ShortBaseRelDown;
            aoi_inspect_param_short_section["ShortBaseRelUp"].ValueInt32 = ShortBaseRelUp;
            var aoi_inspect_param_edge_section = aoi_inspect_param_ini["Edge"];
            aoi_inspect_param_edge_section["EdgeIsAutoIntensityThd"].ValueBoolean = EdgeIsAutoIntensityThd;
            aoi_inspect_param_edge_section["EdgeIntensityThd"].ValueInt32 = EdgeIntensityThd;
            aoi_inspect_param_edge_section["EdgeSearchDist"].ValueDouble = EdgeSearchDist;

            // All Thin, Pad and Ground values are written under their per-type names. The shared
            // key names used by Load's other branch are never written.
            aoi_inspect_param_edge_section["EdgeThinConvexDiffDistAbsThd"].ValueDouble = EdgeThinConvexDiffDistAbsThd;
            aoi_inspect_param_edge_section["EdgeThinConvexDiffDistRelThd"].ValueDouble = EdgeThinConvexDiffDistRelThd;
            aoi_inspect_param_edge_section["EdgeThinConcaveDiffDistAbsThd"].ValueDouble = EdgeThinConcaveDiffDistAbsThd;
            aoi_inspect_param_edge_section["EdgeThinConcaveDiffDistRelThd"].ValueDouble = EdgeThinConcaveDiffDistRelThd;
            aoi_inspect_param_edge_section["EdgeThinDiffAreaThd"].ValueDouble = EdgeThinDiffAreaThd;
            aoi_inspect_param_edge_section["EdgeThinDiffWidthThd"].ValueDouble = EdgeThinDiffWidthThd;
            aoi_inspect_param_edge_section["EdgeThinFilterEndPointReflexDist"].ValueDouble = EdgeThinFilterEndPointReflexDist;
            aoi_inspect_param_edge_section["EdgeThinFilterEndPointInferiorLightDist"].ValueDouble = EdgeThinFilterEndPointInferiorLightDist;
            aoi_inspect_param_edge_section["EdgeThinFilterEndPointInferiorMidiumDist"].ValueDouble = EdgeThinFilterEndPointInferiorMidiumDist;
            aoi_inspect_param_edge_section["EdgeThinFilterEndPointInferiorHeavyDist"].ValueDouble = EdgeThinFilterEndPointInferiorHeavyDist;

            aoi_inspect_param_edge_section["EdgePadConvexDiffDistAbsThd"].ValueDouble = EdgePadConvexDiffDistAbsThd;
            aoi_inspect_param_edge_section["EdgePadConvexDiffDistRelThd"].ValueDouble = EdgePadConvexDiffDistRelThd;
            aoi_inspect_param_edge_section["EdgePadConcaveDiffDistAbsThd"].ValueDouble = EdgePadConcaveDiffDistAbsThd;
            aoi_inspect_param_edge_section["EdgePadConcaveDiffDistRelThd"].ValueDouble = EdgePadConcaveDiffDistRelThd;
            aoi_inspect_param_edge_section["EdgePadDiffAreaThd"].ValueDouble = EdgePadDiffAreaThd;
            aoi_inspect_param_edge_section["EdgePadDiffWidthThd"].ValueDouble = EdgePadDiffWidthThd;
            aoi_inspect_param_edge_section["EdgePadFilterEndPointReflexDist"].ValueDouble = EdgePadFilterEndPointReflexDist;
            aoi_inspect_param_edge_section["EdgePadFilterEndPointInferiorLightDist"].ValueDouble = EdgePadFilterEndPointInferiorLightDist;
            aoi_inspect_param_edge_section["EdgePadFilterEndPointInferiorMidiumDist"].ValueDouble = EdgePadFilterEndPointInferiorMidiumDist;
            aoi_inspect_param_edge_section["EdgePadFilterEndPointInferiorHeavyDist"].ValueDouble = EdgePadFilterEndPointInferiorHeavyDist;
            // The Pad flag is written under EdgePadIsPadAutoOffset, the name that the per-type
            // branch of Load reads.
            aoi_inspect_param_edge_section["EdgePadIsPadAutoOffset"].ValueBoolean = EdgePadIsPadAutoOffset;
            aoi_inspect_param_edge_section["EdgeGroundConvexDiffDistAbsThd"].ValueDouble = EdgeGroundConvexDiffDistAbsThd;
            aoi_inspect_param_edge_section["EdgeGroundConvexDiffDistRelThd"].ValueDouble = EdgeGroundConvexDiffDistRelThd;
            aoi_inspect_param_edge_section["EdgeGroundConcaveDiffDistAbsThd"].ValueDouble = EdgeGroundConcaveDiffDistAbsThd;
            aoi_inspect_param_edge_section["EdgeGroundConcaveDiffDistRelThd"].ValueDouble = EdgeGroundConcaveDiffDistRelThd;
            aoi_inspect_param_edge_section["EdgeGroundDiffAreaThd"].ValueDouble = EdgeGroundDiffAreaThd;
            aoi_inspect_param_edge_section["EdgeGroundDiffWidthThd"].ValueDouble = EdgeGroundDiffWidthThd;
            aoi_inspect_param_edge_section["EdgeGroundFilterEndPointReflexDist"].ValueDouble = EdgeGroundFilterEndPointReflexDist;
            aoi_inspect_param_edge_section["EdgeGroundFilterEndPointInferiorLightDist"].ValueDouble = EdgeGroundFilterEndPointInferiorLightDist;
            aoi_inspect_param_edge_section["EdgeGroundFilterEndPointInferiorMidiumDist"].ValueDouble = EdgeGroundFilterEndPointInferiorMidiumDist;
            aoi_inspect_param_edge_section["EdgeGroundFilterEndPointInferiorHeavyDist"].ValueDouble = EdgeGroundFilterEndPointInferiorHeavyDist;
            // The LineWidth and LineDist sections are written with the same key names and value
            // types that Load reads, so a save followed by a load returns the same fields.
            var aoi_inspect_param_line_width_section = aoi_inspect_param_ini["LineWidth"];
            aoi_inspect_param_line_width_section["LineWidthIsAutoIntensityThd"].ValueBoolean = LineWidthIsAutoIntensityThd;
            aoi_inspect_param_line_width_section["LineWidthIntensityThd"].ValueInt32 = LineWidthIntensityThd;
            aoi_inspect_param_line_width_section["LineWidthEdgeSearchDist"].ValueDouble = LineWidthEdgeSearchDist;
            aoi_inspect_param_line_width_section["LineWidthDiffRatioDown"].ValueDouble = LineWidthDiffRatioDown;
            aoi_inspect_param_line_width_section["LineWidthDiffRatioUp"].ValueDouble = LineWidthDiffRatioUp;
            aoi_inspect_param_line_width_section["LineWidthFillWidthDiffRatioDown"].ValueDouble = LineWidthFillWidthDiffRatioDown;
            aoi_inspect_param_line_width_section["LineWidthFilterNormalDist"].ValueDouble = LineWidthFilterNormalDist;
            aoi_inspect_param_line_width_section["LineWidthFilterAlarmDist"].ValueDouble = LineWidthFilterAlarmDist;
            var aoi_inspect_param_line_dist_section = aoi_inspect_param_ini["LineDist"];
            aoi_inspect_param_line_dist_section["LineDistIsAutoIntensityThd"].ValueBoolean = LineDistIsAutoIntensityThd;
            aoi_inspect_param_line_dist_section["LineDistIntensityThd"].ValueInt32 = LineDistIntensityThd;
            aoi_inspect_param_line_dist_section["LineDistEdgeSearchDist"].ValueDouble = LineDistEdgeSearchDist;
            aoi_inspect_param_line_dist_section["LineDistDiffRatioDown"].ValueDouble = LineDistDiffRatioDown;
            aoi_inspect_param_line_dist_section["LineDistDiffRatioUp"].ValueDouble = LineDistDiffRatioUp;
            aoi_inspect_param_line_dist_section["LineDistFillWidthDiffRatioDown"].ValueDouble = LineDistFillWidthDiffRatioDown;
            aoi_inspect_param_line_dist_section["LineDistFillWidthMinValue"].ValueDouble = LineDistFillWidthMinValue;
            aoi_inspect_param_line_dist_section["LineDistFilterNormalDist"].ValueDouble = LineDistFilterNormalDist;
            aoi_inspect_param_line_dist_section["LineDistFilterAlarmDist"].ValueDouble = LineDistFilterAlarmDist;
            // The result of IniFile.Save is passed straight back to the caller, who decides what
            // to do on false.
            return aoi_inspect_param_ini.Save(file);
        }


        // 只复制检板需要的参数
        public void CopyFrom(aoiInspectParam src_param)
        {
            // Assigns field by field from src_param. A null src_param throws at this first
            // dereference. PieceDefectThd and PieceTotalDefectThd are not copied and keep this
            // instance's values, while every other field is copied. All fields are int, double or
            // bool, so later changes to src_param do not reach this instance.
            PieceAlarmDefectThd = src_param.PieceAlarmDefectThd;
            PanelAlarmDefectThd = src_param.PanelAlarmDefectThd;
            SearchRange = src_param.SearchRange;
            // The Layer values are copied in declaration order, including all three area
            // thresholds for each region.
            FilterSmallObjectThd = src_param.FilterSmallObjectThd;
            CircuitThinErode = src_param.CircuitThinErode;
            CircuitGroundErode = src_param.CircuitGroundErode;
            CircuitCircleErode = src_param.CircuitCircleErode;
            CircuitRingErode = src_param.CircuitRingErode;
            CircuitPadErode = src_param.CircuitPadErode;
            CircuitBorderIgnore = src_param.CircuitBorderIgnore;
            LayerCircuitDown = src_param.LayerCircuitDown;
            LayerCircuitUp = src_param.LayerCircuitUp;
            LayerCircuitRelDown = src_param.LayerCircuitRelDown;
            LayerCircuitRelUp = src_param.LayerCircuitRelUp;
            LayerCircuitAreaThd = src_param.LayerCircuitAreaThd;
            LayerCircuitDownAreaThd = src_param.LayerCircuitDownAreaThd;
            LayerCircuitUpAreaThd = src_param.LayerCircuitUpAreaThd;
            LayerBaseDown = src_param.LayerBaseDown;
            LayerBaseUp = src_param.LayerBaseUp;
            LayerBaseRelDown = src_param.LayerBaseRelDown;
            LayerBaseRelUp = src_param.LayerBaseRelUp;
            LayerBaseAreaThd = src_param.LayerBaseAreaThd;
            LayerBaseDownAreaThd = src_param.LayerBaseDownAreaThd;
            LayerBaseUpAreaThd = src_param.LayerBaseUpAreaThd;
            // 短路层参数
            ShortIsEnabled = src_param.ShortIsEnabled;
            // All four short-layer limits are copied along with ShortIsEnabled.
            ShortBaseDown = src_param.ShortBaseDown;
            ShortBaseUp = src_param.ShortBaseUp;
            ShortBaseRelDown = src_param.ShortBaseRelDown;
            ShortBaseRelUp = src_param.ShortBaseRelUp;

            // Edge fields are copied per type, so a copy keeps any differences between Thin, Pad
            // and Ground, including the Pad auto-offset flag.
            EdgeIsAutoIntensityThd = src_param.EdgeIsAutoIntensityThd;
            EdgeIntensityThd = src_param.EdgeIntensityThd;
            EdgeSearchDist = src_param.EdgeSearchDist;
            EdgeThinConvexDiffDistAbsThd = src_param.EdgeThinConvexDiffDistAbsThd;
            EdgeThinConvexDiffDistRelThd = src_param.EdgeThinConvexDiffDistRelThd;
            EdgeThinConcaveDiffDistAbsThd = src_param.EdgeThinConcaveDiffDistAbsThd;
            EdgeThinConcaveDiffDistRelThd = src_param.EdgeThinConcaveDiffDistRelThd;
            EdgeThinDiffAreaThd = src_param.EdgeThinDiffAreaThd;
            EdgeThinDiffWidthThd = src_param.EdgeThinDiffWidthThd;
            EdgeThinFilterEndPointReflexDist = src_param.EdgeThinFilterEndPointReflexDist;
            EdgeThinFilterEndPointInferiorLightDist = src_param.EdgeThinFilterEndPointInferiorLightDist;
            EdgeThinFilterEndPointInferiorMidiumDist = src_param.EdgeThinFilterEndPointInferiorMidiumDist;
            EdgeThinFilterEndPointInferiorHeavyDist = src_param.EdgeThinFilterEndPointInferiorHeavyDist;
            EdgePadConvexDiffDistAbsThd = src_param.EdgePadConvexDiffDistAbsThd;
            EdgePadConvexDiffDistRelThd = src_param.EdgePadConvexDiffDistRelThd;
            EdgePadConcaveDiffDistAbsThd = src_param.EdgePadConcaveDiffDistAbsThd;
            EdgePadConcaveDiffDistRelThd = src_param.EdgePadConcaveDiffDistRelThd;
            EdgePadDiffAreaThd = src_param.EdgePadDiffAreaThd;
            EdgePadDiffWidthThd = src_param.EdgePadDiffWidthThd;
            EdgePadFilterEndPointReflexDist = src_param.EdgePadFilterEndPointReflexDist;
            EdgePadFilterEndPointInferiorLightDist = src_param.EdgePadFilterEndPointInferiorLightDist;
            EdgePadFilterEndPointInferiorMidiumDist = src_param.EdgePadFilterEndPointInferiorMidiumDist;
            EdgePadFilterEndPointInferiorHeavyDist = src_param.EdgePadFilterEndPointInferiorHeavyDist;
            EdgePadIsPadAutoOffset = src_param.EdgePadIsPadAutoOffset;
            EdgeGroundConvexDiffDistAbsThd = src_param.EdgeGroundConvexDiffDistAbsThd;
            EdgeGroundConvexDiffDistRelThd = src_param.EdgeGroundConvexDiffDistRelThd;
            EdgeGroundConcaveDiffDistAbsThd = src_param.EdgeGroundConcaveDiffDistAbsThd;
            EdgeGroundConcaveDiffDistRelThd = src_param.EdgeGroundConcaveDiffDistRelThd;
            EdgeGroundDiffAreaThd = src_param.EdgeGroundDiffAreaThd;
            EdgeGroundDiffWidthThd = src_param.EdgeGroundDiffWidthThd;
            EdgeGroundFilterEndPointReflexDist = src_param.EdgeGroundFilterEndPointReflexDist;
            EdgeGroundFilterEndPointInferiorLightDist = src_param.EdgeGroundFilterEndPointInferiorLightDist;
            EdgeGroundFilterEndPointInferiorMidiumDist = src_param.EdgeGroundFilterEndPointInferiorMidiumDist;
            EdgeGroundFilterEndPointInferiorHeavyDist = src_param.EdgeGroundFilterEndPointInferiorHeavyDist;


            // The LineWidth settings are copied in full, matching the keys that Load and Save
            // handle.
            LineWidthIsAutoIntensityThd = src_param.LineWidthIsAutoIntensityThd;
            LineWidthIntensityThd = src_param.LineWidthIntensityThd;
            LineWidthEdgeSearchDist = src_param.LineWidthEdgeSearchDist;
            LineWidthDiffRatioDown = src_param.LineWidthDiffRatioDown;
            LineWidthDiffRatioUp = src_param.LineWidthDiffRatioUp;
            LineWidthFillWidthDiffRatioDown = src_param.LineWidthFillWidthDiffRatioDown;
            LineWidthFilterNormalDist = src_param.LineWidthFilterNormalDist;
            LineWidthFilterAlarmDist = src_param.LineWidthFilterAlarmDist;

            // LineDistFillWidthMinValue is included here, as it is in Load and Save.
            LineDistIsAutoIntensityThd = src_param.LineDistIsAutoIntensityThd;
            LineDistIntensityThd = src_param.LineDistIntensityThd;
            LineDistEdgeSearchDist = src_param.LineDistEdgeSearchDist;
            LineDistDiffRatioDown = src_param.LineDistDiffRatioDown;
            LineDistDiffRatioUp = src_param.LineDistDiffRatioUp;
            LineDistFillWidthDiffRatioDown = src_param.LineDistFillWidthDiffRatioDown;
            LineDistFillWidthMinValue = src_param.LineDistFillWidthMinValue;
            LineDistFilterNormalDist = src_param.LineDistFilterNormalDist;
            LineDistFilterAlarmDist = src_param.LineDistFilterAlarmDist;
        }

        /// <summary>
        /// Maps an aoiEdgeType to the Thin, Pad or Ground field with two equality tests. Any value
        /// that is neither Thin nor Pad falls through to Ground, including a value not declared in
        /// the enum. Each GetEdge… method below follows the same three-way pattern for its own
        /// field.
        /// </summary>
        public double GetEdgeConvexDiffDistAbsThd(aoiEdgeType edge_type)
        {
            if (edge_type == aoiEdgeType.Thin)
            {
                return EdgeThinConvexDiffDistAbsThd;
            }
            else if (edge_type == aoiEdgeType.Pad)
            {
                return EdgePadConvexDiffDistAbsThd;
            }
            else
            {
                // This default branch covers Ground and every other aoiEdgeType value.
                return EdgeGroundConvexDiffDistAbsThd;
            }
        }

        /// <summary>
        /// Returns the relative outward-change limit. It defaults to 8 for all three types, so the
        /// results differ only after a per-type Load or a direct assignment.
        /// </summary>
        public double GetEdgeConvexDiffDistRelThd(aoiEdgeType edge_type)
        {
            if (edge_type == aoiEdgeType.Thin)
            {
                return EdgeThinConvexDiffDistRelThd;
            }
            else if (edge_type == aoiEdgeType.Pad)
            {
                return EdgePadConvexDiffDistRelThd;
            }
            else
            {
                return EdgeGroundConvexDiffDistRelThd;
            }
        }

        /// <summary>
        /// Returns the absolute inward-change limit for the given type. After a Load in the
        /// shared-key layout, all three branches return the value of EdgeConcaveDiffDistAbsThd.
        /// </summary>
        public double GetEdgeConcaveDiffDistAbsThd(aoiEdgeType edge_type)
        {
            if (edge_type == aoiEdgeType.Thin)
            {
                return EdgeThinConcaveDiffDistAbsThd;
            }
            else if (edge_type == aoiEdgeType.Pad)
            {
                return EdgePadConcaveDiffDistAbsThd;
            }
            else
            {
                return EdgeGroundConcaveDiffDistAbsThd;
            }
        }

        /// <summary>
        /// The relative counterpart of GetEdgeConcaveDiffDistAbsThd, with the same Thin, then Pad,
        /// otherwise Ground selection.
        /// </summary>
        public double GetEdgeConcaveDiffDistRelThd(aoiEdgeType edge_type)
        {
            if (edge_type == aoiEdgeType.Thin)
            {
                return EdgeThinConcaveDiffDistRelThd;
            }
            else if (edge_type == aoiEdgeType.Pad)
            {
                return EdgePadConcaveDiffDistRelThd;
            }
            else
            {
                return EdgeGroundConcaveDiffDistRelThd;
            }
        }

        /// <summary>
        /// Returns the area cut-off for the type. For example, a Pad request yields
        /// EdgePadDiffAreaThd, which is 15 until changed.
        /// </summary>
        public double GetEdgeDiffAreaThd(aoiEdgeType edge_type)
        {
            if (edge_type == aoiEdgeType.Thin)
            {
                return EdgeThinDiffAreaThd;
            }
            else if (edge_type == aoiEdgeType.Pad)
            {
                return EdgePadDiffAreaThd;
            }
            else
            {
                return EdgeGroundDiffAreaThd;
            }
        }

        /// <summary>
        /// Returns the width cut-off for the type, 3 for each type by default. An undeclared
        /// aoiEdgeType value gets the Ground width.
        /// </summary>
        public double GetEdgeDiffWidthThd(aoiEdgeType edge_type)
        {
            if (edge_type == aoiEdgeType.Thin)
            {
                return EdgeThinDiffWidthThd;
            }
            else if (edge_type == aoiEdgeType.Pad)
            {
                return EdgePadDiffWidthThd;
            }
            else
            {
                return EdgeGroundDiffWidthThd;
            }
        }

        /// <summary>
        /// Returns the Reflex end-point distance for the given type. With the defaults it is 6 for
        /// each type, the same as the Light distance.
        /// </summary>
        public double GetEdgeFilterEndPointReflexDist(aoiEdgeType edge_type)
        {
            if (edge_type == aoiEdgeType.Thin)
            {
                return EdgeThinFilterEndPointReflexDist;
            }
            else if (edge_type == aoiEdgeType.Pad)
            {
                return EdgePadFilterEndPointReflexDist;
            }
            else
            {
                return EdgeGroundFilterEndPointReflexDist;
            }
        }

        /// <summary>
        /// With the defaults, the Light, Midium and Heavy getters for the same type return 6, 10
        /// and 15. Nothing here keeps them in that order.
        /// </summary>
        public double GetEdgeFilterEndPointInferiorLightDist(aoiEdgeType edge_type)
        {
            if (edge_type == aoiEdgeType.Thin)
            {
                return EdgeThinFilterEndPointInferiorLightDist;
            }
            else if (edge_type == aoiEdgeType.Pad)
            {
                return EdgePadFilterEndPointInferiorLightDist;
            }
            else
            {
                return EdgeGroundFilterEndPointInferiorLightDist;
            }
        }

        /// <summary>
        /// Selects the Midium end-point distance with the same Thin, then Pad, otherwise Ground
        /// branching.
        /// </summary>
        public double GetEdgeFilterEndPointInferiorMidiumDist(aoiEdgeType edge_type)
        {
            if (edge_type == aoiEdgeType.Thin)
            {
                return EdgeThinFilterEndPointInferiorMidiumDist;
            }
            else if (edge_type == aoiEdgeType.Pad)
            {
                return EdgePadFilterEndPointInferiorMidiumDist;
            }
            else
            {
                return EdgeGroundFilterEndPointInferiorMidiumDist;
            }
        }

        /// <summary>
        /// Selects the Heavy end-point distance, which is the largest of the three by default at
        /// 15. As in every getter here, any type other than Thin or Pad reads the Ground field.
        /// </summary>
        public double GetEdgeFilterEndPointInferiorHeavyDist(aoiEdgeType edge_type)
        {
            if (edge_type == aoiEdgeType.Thin)
            {
                return EdgeThinFilterEndPointInferiorHeavyDist;
            }
            else if (edge_type == aoiEdgeType.Pad)
            {
                return EdgePadFilterEndPointInferiorHeavyDist;
            }
            else
            {
                return EdgeGroundFilterEndPointInferiorHeavyDist;
            }
        }
    }
}
