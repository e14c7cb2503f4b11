/*
 * Per-tip initialization and reset hooks for the tips driver. Init registers the tips before base
 * init, ResetTip closes the axis buffer around the base reset, and the offset setter stores the
 * value in the tip's row and as a calibration property. After a tip is homed, its saved state is
 * set and the other tips on its axis are cleared. The auto-init begin and end hooks find a partner
 * tip and either home it or set its detection state.
 */
using DriverLibrary;
using SOCON.API;
using System.Data;
using System.Linq;

namespace DriverManager.HXTip_SOCON_SCM4 {
	public partial class SOCONMATips : TipsBase {
		/// <summary>
		/// 初始化
		/// </summary>
		/// <returns></returns>
		public override int Init() {
			//设置杆每页支持的数目
			foreach (HXAxis axis in AxisCollect) {
				if (axis.TipsList != null) {
					for (int i = 0; i < 2; i++) {
						// Matches tips whose id equals AxisId*10+i+1, so only the first two slots
						// (suffix 1 and 2) of each axis are registered; axis 3 accepts ids 31 and 32.
						HXTip tip = axis.TipsList.Find(b => b.AxisId * 10 + i + 1 == b.TipId);
						if (tip != null) {
							// Registration only flags these tip ids in database mode; ids outside
							// the two slots stay unregistered.
							SupperedListDatabaseMode.Add(tip.TipId, true);
						}
					}
				}
			}


			return base.Init();
		}

		/// <summary>
		/// 阀针手动复位
		/// </summary>
		/// <param name="tip"></param>
		/// <returns></returns>
		public override int ResetTip(HXTip tip, bool async = false) {
			//使用缓冲关闭
			soconDevice.CloseBuffer(tip.AxisId);
			// The device buffer for this axis stays closed for the whole base reset and is
			// reopened only afterwards.
			base.ResetTip(tip, async);
			//打开缓冲
			soconDevice.OpenBuffer(tip.AxisId);
			return 0;
		}


		/// <summary>
		/// 阀针偏移设置
		/// </summary>
		/// <param name="tip"></param>
		/// <param name="offsetValue"></param>
		/// <returns></returns>
		public override int SetTipsSystemOffset(HXTip tip, float offsetValue) {
			//设置阀针偏移量
			DataRow row = GetTipInfo(tip.TipId);
			// When no stored row exists the row update is skipped, but the calibration property is
			// still written.
			if (row != null) {
				row["vol_pos"] = offsetValue;
				SetTipInfoMd(row);
			}

			return SetProperty(tip, (int)PropertyIndex.CalibValue, offsetValue);
		}

		/// <summary>
		/// 阀针复位后
		/// </summary>
		/// <param name="tip"></param>
		protected override void AfterTipInited(HXTip tip) {
			SetTipInfo(tip.TipId, SaveTipIndex.state_pos, SaveState.ok, nameof(SaveTipIndex.state_pos));
			SetTipInfo(tip.TipId, SaveTipIndex.vol_pos, GetLiquidOffset(tip.TipId), nameof(SaveTipIndex.vol_pos));
			SetTipInfo(tip.TipId, SaveTipIndex.head_height, 0, nameof(SaveTipIndex.head_height));
			HXTipState tip_state = tip.TipState;
			tip.TipState = tip_state;

			var axis = AxisCollect.FirstOrDefault(b => b.AxisId == tip.AxisId);
			if (axis != null) {
				// Every other tip on the homed tip's axis loses its volume, pre-volume, probe
				// result and theoretical volume position.
				foreach (HXTip remote_tip in axis.TipsList) {
					if (tip.TipId == remote_tip.TipId)
						continue;

					remote_tip.Volume = 0;
					remote_tip.PreVolume = 0;
					remote_tip.FluidDetect = TipFluidResult.UnProbe;

					tip_state = remote_tip.TipState;
					tip_state.VolumePosTheoretical = 0;
					remote_tip.TipState = tip_state;
				}
			}


		}

		/// <summary>
		/// 自动复位开始检查
		/// </summary>
		/// <param name="tip"></param>
		/// <param name="last_tip_id"></param>
		/// <returns></returns>
		public override int AutoInitTipBegin(HXTip tip, int last_tip_id) {
			//检查另一个针头状态
			HXAxis xa = AxisCollect.FirstOrDefault(b => b.AxisId - 10 == UtilityHelper.UnitDigit(tip.TipId));
			// The partner must have a different id, and this tip's id must be its AxisId*10+1 or
			// +2; with partner axis 3 that means tip 31 or 32.
			if (xa != null) {
				HXTip remote = xa.TipsList.Find(b => b.TipId != tip.TipId && (b.AxisId * 10 + 1 == tip.TipId || b.AxisId * 10 + 2 == tip.TipId));
				// A partner that is already inited is homed first, and any non-zero Home result
				// aborts and is returned.
				if (remote != null && remote.IsTipInited) {
					//复位另一针头
					int ret = this.Home(remote);
					if (ret != 0)
						return ret;
				}
			}

			return (int)DriverRet.DR_OK;
		}

		/// <summary>
		/// 自动复位结束检查
		/// </summary>
		/// <param name="tip"></param>
		/// <param name="last_tip_id"></param>
		/// <returns></returns>
		public override int AutoInitTipEnd(HXTip tip, int last_tip_id) {
			//检查另一个针头状态
			HXAxis xa = AxisCollect.FirstOrDefault(b => b.AxisId - 20 == UtilityHelper.UnitDigit(tip.TipId));
			// The axis lookup here subtracts 20 where the begin hook subtracts 10.
			if (xa != null) {
				HXTip remote = xa.TipsList.Find(b => b.TipId != tip.TipId && (b.AxisId * 10 + 1 == tip.TipId || b.AxisId * 10 + 2 == tip.TipId));
				// Only a partner that is not yet inited is switched to the InitAxis detection
				// state.
				if (remote != null && remote.IsTipInited == false) {
					//复位另一针头
					DriverRet setTip = soconDevice.SetTipDetectState(remote.TipId, TipDetectionState.InitAxis);
					if (setTip != DriverRet.DR_OK)
						return (int)setTip;
				}
			}

			return (int)DriverRet.DR_OK;
		}
	}
}
