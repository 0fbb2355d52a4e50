/*
 * Runs five step-by-step machine procedures for the AOI worker: automatic load, automatic unload,
 * homing, parking and scanning. Each class derives from mjMotionSteps, and its Run handles only
 * the step held in m_now_step. A step either waits for a sensor, cylinder, axis or timer by
 * returning unchanged, or moves m_now_step to the next number. All five cast m_machine to
 * aoiWorker and share its axes, cylinders, vacuum table, lamp and signals. A procedure ends when a
 * step sets m_state to Done, or to Error with the text in m_msg; an offline worker jumps straight
 * to step 1000.
 */
using System;
using mjAutomationTools;
using Matrox.MatroxImagingLibrary;
using mjUtility;

namespace AOIKernel
{
	/// <summary>
	/// Automatic load: raises the load request and waits for the load-done sensor. It then clamps
	/// with both alignment cylinders, applies vacuum, and waits for the load-safety sensor before
	/// dropping the request.
	/// </summary>
	public class aoiProcedureAutoLoad : mjMotionSteps
	{
		/// <summary>
		/// Tags the instance with the AutoLoad identity and takes the executor's DetectTimeout into
		/// this procedure.
		/// </summary>
		public aoiProcedureAutoLoad(mjMotionExecutor worker)
		{
			m_identify = (int)aoiProcedureDefine.AutoLoad;
			m_machine = worker;
			m_detect_timeout = m_machine.DetectTimeout;
		}

		public override void Run()
		{
			base.Run();
			aoiWorker worker = m_machine as aoiWorker;

			switch (m_now_step)
			{
				case 0:
					// When offline, no hardware is touched; step 1000 still turns the lamp green
					// and reports Done.
					if (!worker.Online)
					{
						m_now_step = 1000;
						break;
					}

					worker.AlarmLamp.SetLightYellow();

					m_now_step = 10;
					break;
				// Step 10 only passes on to 100, so it adds one Run call between the start and the
				// load request.
				case 10:
					m_now_step = 100;
					break;
				case 100:
					// QueryLoad is raised here and is cleared on success at step 300, on the load
					// timeout, or when autorun is stopped.
					worker.QueryLoad.Active = true;
					worker.AutorunStep = aoiAutorunStep.WaitingLoad;

					// A one-second pause comes before the waiting message is shown and the sensor
					// is polled.
					StartTimerSec(1);
					m_now_step = 110;
					break;
				case 110:
					if (!IsTimeout())
						break;

					m_now_step = 200;
					worker.AutorunMessage = string.Format("等候讯号：{0}",
														  worker.SensorLoadDone.Name);
					break;
				case 200:
					// Once the part is reported loaded, both cylinders are driven together and get
					// 5 seconds to report active.
					if (worker.SensorLoadDone.IsActive)
					{
						worker.AutorunStep = aoiAutorunStep.Load;
						worker.AlignClinderCrosswise.MoveActive();
						worker.AlignClinderVertical.MoveActive();
						StartTimerSec(5);
						m_now_step = 210;
						break;
					}

					//逾时检查
					double db_timeout_ms = worker.AutoLoadTimeoutMS;
					if (db_timeout_ms > 0)
					{
						if (ElapseInSec() >= (db_timeout_ms / 1000))
						{
							worker.QueryLoad.Active = false;
							m_msg = string.Format("等候入料逾时!");
							m_state = mjMotionStepState.Error;
						}
					}

					// Leaving needs both IsStopAutorun and IsAutorunPause. That path ends through
					// step 1000 as Done rather than Error, after setting IsAutorunEnableLeave.
					if (worker.IsStopAutorun && worker.IsAutorunPause)
					{
						worker.QueryLoad.Active = false;
						worker.IsAutorunEnableLeave = true;
						m_msg = string.Format("终止量产!");
						m_now_step = 1000;
					}
					break;
				case 210:
					// Both cylinders must report active before a 0.5-second settle that precedes
					// the vacuum.
					if (worker.AlignClinderCrosswise.IsActive &&
						worker.AlignClinderVertical.IsActive)
					{
						StartTimerSec(0.5);
						m_now_step = 220;
						break;
					}

					// After the 5-second limit, the crosswise cylinder is checked before the
					// vertical one, so only the first inactive cylinder is named.
					if (IsTimeout() && !worker.AlignClinderCrosswise.IsActive)
					{
						m_msg = string.Format("AlignClinderCrosswise 移动逾时!");
						m_state = mjMotionStepState.Error;
						break;
					}

					if (IsTimeout() && !worker.AlignClinderVertical.IsActive)
					{
						m_msg = string.Format("AlignClinderVertical 移动逾时!");
						m_state = mjMotionStepState.Error;
						break;
					}
					break;
				case 220:
					if (!IsTimeout())
						break;

					// Vacuum is applied only after the cylinders have settled; the load-safety
					// sensor then has 120 seconds.
					worker.VacuumTable.Vacuumize();
					StartTimerSec(120);

					m_now_step = 300;
					worker.AutorunMessage = string.Format("等候讯号：{0}",
														  worker.SensorLoadSafity.Name);
					break;
				case 300:
					// The safety sensor ends the load by dropping the request and going to step
					// 1000.
					if (worker.SensorLoadSafity.IsActive)
					{
						worker.QueryLoad.Active = false;
						m_now_step = 1000;
						break;
					}

					if (!IsTimeout())
						break;

					m_msg = string.Format("等候入料完成讯号逾时!");
					m_state = mjMotionStepState.Error;
					break;
				// Reached on success, on stop, or directly when offline; the lamp turns green in
				// every case.
				case 1000:
					worker.AlarmLamp.SetLightGreen();
					m_state = mjMotionStepState.Done;
					break;
			}
		}
	}

	/// <summary>
	/// Automatic unload: the same request, wait and timeout pattern as the load, with no cylinder
	/// or vacuum steps.
	/// </summary>
	public class aoiProcedureAutoUnload : mjMotionSteps
	{
		public aoiProcedureAutoUnload(mjMotionExecutor worker)
		{
			m_identify = (int)aoiProcedureDefine.AutoUnload;
			m_machine = worker;
			m_detect_timeout = m_machine.DetectTimeout;
		}

		public override void Run()
		{
			base.Run();
			aoiWorker worker = m_machine as aoiWorker;

			switch (m_now_step)
			{
				case 0:
					if (!worker.Online)
					{
						m_now_step = 1000;
						break;
					}

					worker.AlarmLamp.SetLightYellow();

					m_now_step = 10;
					break;
				case 10:
					m_now_step = 100;
					break;
				case 100:
					// QueryUnload is raised here and cleared on the unload-safety sensor, on the
					// unload timeout, or on stop.
					worker.QueryUnload.Active = true;
					worker.AutorunStep = aoiAutorunStep.WaitingUnload;

					StartTimerSec(1);
					m_now_step = 110;
					break;
				case 110:
					if (!IsTimeout())
						break;

					m_now_step = 200;
					worker.AutorunMessage = string.Format("等候讯号：{0}",
														  worker.SensorUnloadDone.Name);
					break;
				case 200:
					if (worker.SensorUnloadDone.IsActive)
					{
						worker.AutorunStep = aoiAutorunStep.Unload;

						// After the unload-done sensor, the unload-safety sensor has 120 seconds.
						StartTimerSec(120);

						m_now_step = 300;
						worker.AutorunMessage = string.Format("等候讯号：{0}",
															  worker.SensorUnloadSafity.Name);
						break;
					}

					//逾时检查
					double db_timeout_ms = worker.AutoUnloadTimeoutMS;
					if (db_timeout_ms > 0)
					{
						if (ElapseInSec() >= (db_timeout_ms / 1000))
						{
							worker.QueryUnload.Active = false;
							m_msg = string.Format("等候出料逾时!");
							m_state = mjMotionStepState.Error;
						}
					}

					// Needs both the stop and the pause flags; it finishes as Done through step
					// 1000.
					if (worker.IsStopAutorun && worker.IsAutorunPause)
					{
						worker.QueryUnload.Active = false;
						worker.IsAutorunEnableLeave = true;
						m_msg = string.Format("终止量产!");
						m_now_step = 1000;
					}
					break;
				case 300:
					if (worker.SensorUnloadSafity.IsActive)
					{
						worker.QueryUnload.Active = false;
						m_now_step = 1000;
						break;
					}

					if (!IsTimeout())
						break;

					m_msg = string.Format("等候出料完成讯号逾时!");
					m_state = mjMotionStepState.Error;
					break;
				case 1000:
					worker.AlarmLamp.SetLightGreen();
					m_state = mjMotionStepState.Done;
					break;
			}
		}
	}

	/// <summary>
	/// Homing: clears the outputs and prepares the axes, then homes Z and then X and Y, each in
	/// three chained moves. It then zeroes the positions again and drives all three axes to the
	/// park position.
	/// </summary>
	public class aoiProcedureHome : mjMotionSteps
	{
		public aoiProcedureHome(mjMotionExecutor worker)
		{
			m_identify = (int)aoiProcedureDefine.Hoem;
			m_machine = worker;
			m_detect_timeout = m_machine.DetectTimeout;
		}

		public override void Run()
		{
			base.Run();
			aoiWorker worker = m_machine as aoiWorker;

			switch (m_now_step)
			{
				case 0:
					if (!worker.Online)
					{
						m_now_step = 1000;
						break;
					}

					// Every output pin of the virtual IO device is switched off before any motion
					// starts.
					for (int i = 0; i < worker.VirtualIOControlDevice.OutputPins.Count; i++)
					{
						worker.VirtualIOControlDevice.OutputPins[i].Active = false;
					}

					worker.AlarmLamp.SetLightYellow();
					// Each axis is reset, its position zeroed and its servo enabled, in that
					// order, before homing.
					worker.AxisX.Reset();
					worker.AxisY.Reset();
					worker.AxisZ.Reset();

					worker.AxisX.ResetPosition();
					worker.AxisY.ResetPosition();
					worker.AxisZ.ResetPosition();

					worker.AxisX.ServoOn(true);
					worker.AxisY.ServoOn(true);
					worker.AxisZ.ServoOn(true);

					// ParkPositionSignal is dropped because the axes are about to leave the park
					// position; it is set again at step 310.
					worker.ParkPositionSignal.Active = false;

					worker.TriggerProcedureMessage(aoiProcedureDefine.Hoem,
												   "轴控、IO重置");
					m_now_step = 10;
					break;
				case 10:
					m_now_step = 100;
					break;
				#region home

				case 100:
					// Z homes first at LowSpeed. Each of its three moves (back move, pre-move,
					// home move) starts only after the previous one reports IsMotionDone, and each
					// has 20 seconds.
					worker.AxisZ.SetMoveSpeed("LowSpeed");
					worker.AxisZ.T_HomeBackMove();
					worker.TriggerProcedureMessage(aoiProcedureDefine.Hoem,
												   "Z轴复归");
					StartTimerSec(20);
					m_now_step = 110;
					break;
				case 110:
					if (worker.AxisZ.IsMotionDone)
					{
						worker.AxisZ.T_HomePreMove();
						StartTimerSec(20);
						m_now_step = 120;
						break;
					}

					if (IsTimeout())
					{
						m_msg = string.Format("Axis: {0} 移动逾时!",
											  worker.AxisZ.Name);
						m_state = mjMotionStepState.Error;
					}
					break;
				case 120:
					if (worker.AxisZ.IsMotionDone)
					{
						worker.AxisZ.HomeMove();
						StartTimerSec(20);
						m_now_step = 130;
						break;
					}

					if (IsTimeout())
					{
						m_msg = string.Format("Axis: {0} 移动逾时!",
											  worker.AxisZ.Name);
						m_state = mjMotionStepState.Error;
					}
					break;
				case 130:
					if (worker.AxisZ.IsMotionDone)
					{
						worker.TriggerProcedureMessage(aoiProcedureDefine.Hoem,
													   "Z轴复归完成");

						worker.TriggerProcedureMessage(aoiProcedureDefine.Hoem,
													   "X轴、Y轴复归");
						// X and Y start homing only after Z has finished, and then move in
						// parallel at LowSpeed with 60 seconds per move.
						worker.AxisX.SetMoveSpeed("LowSpeed");
						worker.AxisY.SetMoveSpeed("LowSpeed");

						worker.AxisX.T_HomeBackMove();
						worker.AxisY.T_HomeBackMove();

						StartTimerSec(60);
						m_now_step = 140;
						break;
					}

					if (IsTimeout())
					{
						m_msg = string.Format("Axis: {0} 复归移动逾时!",
											  worker.AxisZ.Name);
						m_state = mjMotionStepState.Error;
					}
					break;
				case 140:
					if (worker.AxisX.IsMotionDone && worker.AxisY.IsMotionDone)
					{
						worker.AxisX.T_HomePreMove();
						worker.AxisY.T_HomePreMove();

						StartTimerSec(60);
						m_now_step = 150;
						break;
					}

					// On timeout X is checked before Y, so when both are late only X is named.
					if (IsTimeout() && !worker.AxisX.IsMotionDone)
					{
						m_msg = string.Format("Axis: {0} 移动逾时!",
											  worker.AxisX.Name);
						m_state = mjMotionStepState.Error;
						break;
					}

					if (IsTimeout() && !worker.AxisY.IsMotionDone)
					{
						m_msg = string.Format("Axis: {0} 移动逾时!",
											  worker.AxisY.Name);
						m_state = mjMotionStepState.Error;
						break;
					}
					break;
				case 150:
					if (worker.AxisX.IsMotionDone && worker.AxisY.IsMotionDone)
					{
						worker.AxisX.HomeMove();
						worker.AxisY.HomeMove();

						StartTimerSec(60);
						m_now_step = 160;
						break;
					}

					if (IsTimeout() && !worker.AxisX.IsMotionDone)
					{
						m_msg = string.Format("Axis: {0} 移动逾时!",
											  worker.AxisX.Name);
						m_state = mjMotionStepState.Error;
						break;
					}

					if (IsTimeout() && !worker.AxisY.IsMotionDone)
					{
						m_msg = string.Format("Axis: {0} 移动逾时!",
											  worker.AxisY.Name);
						m_state = mjMotionStepState.Error;
						break;
					}
					break;
				case 160:
					if (worker.AxisX.IsMotionDone && worker.AxisY.IsMotionDone)
					{
						worker.TriggerProcedureMessage(aoiProcedureDefine.Hoem,
													   "X轴、Y轴复归完成");

						// A one-second timer runs before step 200 zeroes the positions of all
						// three axes.
						StartTimerSec(1);
						m_now_step = 200;
						break;
					}

					if (IsTimeout() && !worker.AxisX.IsMotionDone)
					{
						m_msg = string.Format("Axis: {0} 复归移动逾时!",
											  worker.AxisX.Name);
						m_state = mjMotionStepState.Error;
						break;
					}

					if (IsTimeout() && !worker.AxisY.IsMotionDone)
					{
						m_msg = string.Format("Axis: {0} 复归移动逾时!",
											  worker.AxisY.Name);
						m_state = mjMotionStepState.Error;
						break;
					}
					break;
				case 200:
					if (!IsTimeElapse())
						break;

					// Positions are zeroed again after homing, before step 300 sends absolute
					// millimetre targets.
					worker.AxisX.ResetPosition();
					worker.AxisY.ResetPosition();
					worker.AxisZ.ResetPosition();

					m_now_step = 300;
					break;
				#endregion home end
				#region go to park

				case 300:
					// The park move uses AutorunSpeed and the worker's ParkX, ParkY and ParkZ,
					// with 20 seconds for all three axes.
					worker.AxisX.SetMoveSpeed("AutorunSpeed");
					worker.AxisY.SetMoveSpeed("AutorunSpeed");
					worker.AxisZ.SetMoveSpeed("AutorunSpeed");

					worker.AxisX.T_MoveAbsoluteMM(worker.ParkX);
					worker.AxisY.T_MoveAbsoluteMM(worker.ParkY);
					worker.AxisZ.T_MoveAbsoluteMM(worker.ParkZ);

					worker.TriggerProcedureMessage(aoiProcedureDefine.Hoem,
												   "X轴、Y轴移动到待命位");
					StartTimerSec(20);
					m_now_step = 310;
					break;
				case 310:
					if (worker.AxisX.IsMotionDone &&
						worker.AxisY.IsMotionDone &&
						worker.AxisZ.IsMotionDone)
					{
						// The park signal is raised only when all three axes report done.
						worker.ParkPositionSignal.Active = true;
						m_now_step = 1000;
						break;
					}

					if (IsTimeout() && !worker.AxisX.IsMotionDone)
					{
						m_msg = string.Format("Axis: {0} 移动逾时!",
											  worker.AxisX.Name);
						m_state = mjMotionStepState.Error;
						break;
					}

					if (IsTimeout() && !worker.AxisY.IsMotionDone)
					{
						m_msg = string.Format("Axis: {0} 移动逾时!",
											  worker.AxisY.Name);
						m_state = mjMotionStepState.Error;
						break;
					}

					if (IsTimeout() && !worker.AxisZ.IsMotionDone)
					{
						m_msg = string.Format("Axis: {0} 移动逾时!",
											  worker.AxisZ.Name);
						m_state = mjMotionStepState.Error;
						break;
					}
					break;
				#endregion go to park end
				// Both the offline path and the completed sequence end here with a green lamp and
				// a completion message.
				case 1000:
					worker.AlarmLamp.SetLightGreen();
					worker.TriggerProcedureMessage(aoiProcedureDefine.Hoem,
												   "初始化完成");
					m_state = mjMotionStepState.Done;
					break;
			}
		}
	}

	/// <summary>
	/// Park: holds vacuum while moving the three axes to the park coordinates, then releases the
	/// vacuum at step 1000.
	/// </summary>
	public class aoiProcedurePark : mjMotionSteps
	{
		public aoiProcedurePark(mjMotionExecutor worker)
		{
			m_identify = (int)aoiProcedureDefine.Park;
			m_machine = worker;
			m_detect_timeout = m_machine.DetectTimeout;
		}

		public override void Run()
		{
			base.Run();
			aoiWorker worker = m_machine as aoiWorker;

			switch (m_now_step)
			{
				case 0:
					if (!worker.Online)
					{
						m_now_step = 1000;
						break;
					}

					worker.AlarmLamp.SetLightYellow();
					// Vacuum holds the table contents during the move and is released at step
					// 1000.
					worker.VacuumTable.Vacuumize();
					m_now_step = 10;
					break;
				case 10:
					m_now_step = 100;
					break;
				#region park

				case 100:
					worker.AxisX.SetMoveSpeed("AutorunSpeed");
					worker.AxisY.SetMoveSpeed("AutorunSpeed");
					worker.AxisZ.SetMoveSpeed("AutorunSpeed");

					// The same absolute park move and 20-second limit as in homing.
					worker.AxisX.T_MoveAbsoluteMM(worker.ParkX);
					worker.AxisY.T_MoveAbsoluteMM(worker.ParkY);
					worker.AxisZ.T_MoveAbsoluteMM(worker.ParkZ);

					StartTimerSec(20);
					m_now_step = 110;
					break;
				case 110:
					if (worker.AxisX.IsMotionDone &&
						worker.AxisY.IsMotionDone &&
						worker.AxisZ.IsMotionDone)
					{
						worker.ParkPositionSignal.Active = true;
						m_now_step = 1000;
						break;
					}

					if (IsTimeout() && !worker.AxisX.IsMotionDone)
					{
						m_msg = string.Format("Axis: {0} 移动逾时!",
											  worker.AxisX.Name);
						m_state = mjMotionStepState.Error;
						break;
					}

					if (IsTimeout() && !worker.AxisY.IsMotionDone)
					{
						m_msg = string.Format("Axis: {0} 移动逾时!",
											  worker.AxisY.Name);
						m_state = mjMotionStepState.Error;
						break;
					}

					if (IsTimeout() && !worker.AxisZ.IsMotionDone)
					{
						m_msg = string.Format("Axis: {0} 移动逾时!",
											  worker.AxisZ.Name);
						m_state = mjMotionStepState.Error;
						break;
					}
					break;
				#endregion park end
				// Vacuum is released here on both the completed path and the offline path.
				case 1000:
					worker.VacuumTable.ReleaseVacuum();
					worker.AlarmLamp.SetLightGreen();
					m_state = mjMotionStepState.Done;
					break;
			}
		}
	}

	/// <summary>
	/// Scan: clamps and holds the part, then makes one Y scan pass per entry of the X offset array
	/// while the camera grabs. It then parks, unclamps unless in test-grab mode, and releases
	/// vacuum.
	/// </summary>
	public class aoiProcedureScan : mjMotionSteps
	{
		private readonly double m_scan_start_x_mm;
		private readonly double m_scan_start_y_mm;
		/// <summary>
		/// X offsets, one per trip, each added to m_scan_start_x_mm; step 100 reads index 0, so the
		/// array needs at least one element.
		/// </summary>
		private readonly double[] m_scan_x_ary_mm;
		private readonly double m_scan_thickness_mm;
		/// <summary>
		/// Frames per trip; sets both the camera Live count and the Y scan length.
		/// </summary>
		private readonly int m_scan_trip_buffer_count;
		/// <summary>
		/// Index of the current trip: reset at step 100 and increased when each Y scan move
		/// completes.
		/// </summary>
		private int m_now_scan_trip;

		public aoiProcedureScan(mjMotionExecutor worker,
								double scan_start_x_mm, double scan_start_y_mm, double[] scan_x_ary_mm,
								int scan_trip_buffer_count,
								double thickness_mm)
		{
			m_identify = (int)aoiProcedureDefine.Scan;
			m_machine = worker;
			m_detect_timeout = m_machine.DetectTimeout;

			m_scan_start_x_mm = scan_start_x_mm;
			m_scan_start_y_mm = scan_start_y_mm;
			m_scan_x_ary_mm = scan_x_ary_mm;
			m_scan_trip_buffer_count = scan_trip_buffer_count;
			m_scan_thickness_mm = thickness_mm;
		}

		public override void Run()
		{
			base.Run();
			aoiWorker worker = m_machine as aoiWorker;

			switch (m_now_step)
			{
				case 0:
					if (!worker.Online)
					{
						m_now_step = 1000;
						break;
					}

					//設定通用速度
					worker.AxisX.SetMoveSpeed("AutorunSpeed");
					worker.AxisY.SetMoveSpeed("AutorunSpeed");
					worker.AxisZ.SetMoveSpeed("AutorunSpeed");

					worker.AlarmLamp.SetLightYellow();

					// Both cylinders must report active within 5 seconds, followed by a 0.5-second
					// settle and then vacuum.
					worker.AlignClinderCrosswise.MoveActive();
					worker.AlignClinderVertical.MoveActive();

					StartTimerSec(5);

					m_now_step = 10;
					break;
				case 10:
					if (worker.AlignClinderCrosswise.IsActive &&
						worker.AlignClinderVertical.IsActive)
					{
						StartTimerSec(0.5);
						m_now_step = 20;
						break;
					}

					if (IsTimeout() && !worker.AlignClinderCrosswise.IsActive)
					{
						m_msg = string.Format("AlignClinderCrosswise 移动逾时!");
						m_state = mjMotionStepState.Error;
						break;
					}

					if (IsTimeout() && !worker.AlignClinderVertical.IsActive)
					{
						m_msg = string.Format("AlignClinderVertical 移动逾时!");
						m_state = mjMotionStepState.Error;
						break;
					}
					break;
				case 20:
					if (!IsTimeout())
						break;

					worker.VacuumTable.Vacuumize();

					m_now_step = 100;
					break;
				case 100:
					m_now_scan_trip = 0;
					worker.ParkPositionSignal.Active = false;

					// X goes to the first trip's column while Y gets its trigger start position
					// and scan length.
					worker.AxisX.T_MoveAbsoluteMM(m_scan_start_x_mm + m_scan_x_ary_mm[m_now_scan_trip]);
					worker.AxisY.SetTriggerPositionMM(m_scan_start_y_mm);

					// The scan length in millimetres is frames × frame height in pixels × Y
					// resolution; for example, 10 × 2048 × 0.005 = 102.4 mm.
					worker.AxisY.SetScanLengthMM(m_scan_trip_buffer_count * worker.Kernel.FrameSize.Height * worker.Kernel.ResolutionYMM);
					worker.AxisY.StartTrigger();
					worker.AxisY.StopTrigger();

					//Y轴移动到指定起始位置
					worker.AxisY.StandbyMove();

					//Z轴主动移动到扫描高度 - 设定的厚度
					worker.AxisZ.T_MoveAbsoluteMM(worker.ReferenceZ - m_scan_thickness_mm);

					StartTimerSec(20);
					m_now_step = 110;
					break;
				case 110:
					// All three axes must arrive before the camera is armed for the trip's frames
					// and Y starts its scan move at ScanSpeed, with 60 seconds.
					if (worker.AxisX.IsMotionDone && worker.AxisY.IsMotionDone && worker.AxisZ.IsMotionDone)
					{
						worker.Camera.Live(m_scan_trip_buffer_count);

						worker.AxisY.SetMoveSpeed("ScanSpeed");
						worker.AxisY.ScanMove();

						StartTimerSec(60);
						m_now_step = 120;
						break;
					}

					if (IsTimeout() && !worker.AxisX.IsMotionDone)
					{
						m_msg = string.Format("Axis: {0} 移动逾时!",
											  worker.AxisX.Name);
						m_state = mjMotionStepState.Error;
						break;
					}

					if (IsTimeout() && !worker.AxisY.IsMotionDone)
					{
						m_msg = string.Format("Axis: {0} 移动逾时!",
											  worker.AxisY.Name);
						m_state = mjMotionStepState.Error;
						break;
					}

					if (IsTimeout() && !worker.AxisZ.IsMotionDone)
					{
						m_msg = string.Format("Axis: {0} 移动逾时!",
											  worker.AxisZ.Name);
						m_state = mjMotionStepState.Error;
						break;
					}
					break;

				case 120:
					// A Y scan move that reports done completes one trip and advances the trip
					// counter.
					if (worker.AxisY.IsMotionDone)
					{
						m_now_step = 130;
						m_now_scan_trip++;
						break;
					}

					if (IsTimeout() && !worker.AxisY.IsMotionDone)
					{
						m_msg = string.Format("Axis: {0} 移动逾时!",
											  worker.AxisY.Name);
						m_state = mjMotionStepState.Error;
						break;
					}
					break;
				case 130:
					// With three offsets, trips 0, 1 and 2 run; after the third increment the
					// count is 3, and the scan goes on to park.
					if (m_now_scan_trip >= m_scan_x_ary_mm.Length)
					{
						m_now_step = 200;
						break;
					}

					// The next trip moves X to its column and returns Y to standby at AutorunSpeed
					// before scanning again.
					worker.AxisX.T_MoveAbsoluteMM(m_scan_start_x_mm + m_scan_x_ary_mm[m_now_scan_trip]);

					worker.AxisY.SetMoveSpeed("AutorunSpeed");
					worker.AxisY.StandbyMove();

					StartTimerSec(60);
					m_now_step = 140;
					break;
				case 140:
					if (worker.AxisX.IsMotionDone && worker.AxisY.IsMotionDone)
					{
						m_now_step = 150;
						break;
					}

					if (IsTimeout() && !worker.AxisX.IsMotionDone)
					{
						m_msg = string.Format("Axis: {0} 移动逾时!",
											  worker.AxisX.Name);
						m_state = mjMotionStepState.Error;
						break;
					}

					if (IsTimeout() && !worker.AxisY.IsMotionDone)
					{
						m_msg = string.Format("Axis: {0} 移动逾时!",
											  worker.AxisY.Name);
						m_state = mjMotionStepState.Error;
						break;
					}
					break;
				case 150:
					// The flag checked is for the trip just finished (index m_now_scan_trip - 1),
					// and it must be set before the next pass starts. The timer used by
					// IsTimeElapse is the one started at step 130.
					if (worker.NowTripScanDone[m_now_scan_trip - 1])
					{
						worker.Camera.Live(m_scan_trip_buffer_count);

						worker.AxisY.SetMoveSpeed("ScanSpeed");
						worker.AxisY.ScanMove();

						m_now_step = 120;
						break;
					}

					if (IsTimeElapse())
					{
						m_msg = string.Format("scan timeout!");
						m_state = mjMotionStepState.Error;
						break;
					}
					break;
				#region go to park
				// The same park move as the Park procedure, then the unclamping steps follow.
				case 200:
					worker.AxisX.SetMoveSpeed("AutorunSpeed");
					worker.AxisY.SetMoveSpeed("AutorunSpeed");
					worker.AxisZ.SetMoveSpeed("AutorunSpeed");

					worker.AxisX.T_MoveAbsoluteMM(worker.ParkX);
					worker.AxisY.T_MoveAbsoluteMM(worker.ParkY);
					worker.AxisZ.T_MoveAbsoluteMM(worker.ParkZ);

					StartTimerSec(20);
					m_now_step = 210;
					break;
				case 210:
					if (worker.AxisX.IsMotionDone &&
						worker.AxisY.IsMotionDone &&
						worker.AxisZ.IsMotionDone)
					{
						worker.ParkPositionSignal.Active = true;
						m_now_step = 300;
						break;
					}

					if (IsTimeout() && !worker.AxisX.IsMotionDone)
					{
						m_msg = string.Format("Axis: {0} 移动逾时!",
											  worker.AxisX.Name);
						m_state = mjMotionStepState.Error;
						break;
					}

					if (IsTimeout() && !worker.AxisY.IsMotionDone)
					{
						m_msg = string.Format("Axis: {0} 移动逾时!",
											  worker.AxisY.Name);
						m_state = mjMotionStepState.Error;
						break;
					}

					if (IsTimeout() && !worker.AxisZ.IsMotionDone)
					{
						m_msg = string.Format("Axis: {0} 移动逾时!",
											  worker.AxisZ.Name);
						m_state = mjMotionStepState.Error;
						break;
					}
					break;
				#endregion go to park end
				case 300:
					// In test-grab mode the cylinders stay clamped, and step 1000 keeps the vacuum
					// on.
					if (!worker.IsTestGrab)
					{
						worker.AlignClinderCrosswise.MoveNormal();
						worker.AlignClinderVertical.MoveNormal();
					}

					StartTimerSec(5);

					m_now_step = 310;
					break;
				case 310:
					// In test-grab mode step 1000 is chosen here, while the cylinder checks below
					// still run in this same call.
					if (worker.IsTestGrab)
					{
						m_now_step = 1000;
					}

					if (worker.AlignClinderCrosswise.IsNormal &&
						worker.AlignClinderVertical.IsNormal)
					{
						m_now_step = 1000;
						break;
					}

					if (IsTimeout() && !worker.AlignClinderCrosswise.IsNormal)
					{
						m_msg = string.Format("AlignClinderCrosswise 移动逾时!");
						m_state = mjMotionStepState.Error;
						break;
					}

					if (IsTimeout() && !worker.AlignClinderVertical.IsNormal)
					{
						m_msg = string.Format("AlignClinderVertical 移动逾时!");
						m_state = mjMotionStepState.Error;
						break;
					}
					break;
				case 1000:
					// Vacuum is released only outside test-grab mode.
					if (!worker.IsTestGrab)
						worker.VacuumTable.ReleaseVacuum();
					worker.AlarmLamp.SetLightGreen();
					m_state = mjMotionStepState.Done;
					break;
			}
		}
	}
}
