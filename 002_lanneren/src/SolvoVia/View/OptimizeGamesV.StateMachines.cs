/*
 * Runs the asynchronous work of OptimizeGamesV. Each struct that has a MoveNext keeps its progress
 * in a state field and parks any pending awaiter in a field. It then registers itself with its
 * method builder and returns, and MoveNext runs again when the awaited task finishes. The work
 * covers: stepped dispatcher calls that end by flipping current_page, loading recent
 * optimizations, per-game banner work, Minecraft loader tiles, launching a game and recording it,
 * and finding and starting an installed game. The view fields these share are lockstart (launch
 * guard), _mcLoaderCache with _mcLoaderCacheLock, _mcLoaderShowSeq and _disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Models;

namespace lanneren.SolvoVia.View;
public partial class OptimizeGamesV : UserControl, IDisposable, ITabUiCancellable, ITrayRestorable
{
	private partial struct apw : IAsyncStateMachine
	{
		/// <summary>
		/// Runs one of three stepped sequences chosen from side and stage, then sets donechange.
		/// Each step awaits a Func&lt;double&gt; on the UI dispatcher and then a 1 ms delay, so the
		/// UI thread is released between steps. States 0–2 belong to the count-down branch, 3–4 to
		/// the count-up branch and 5–9 to the down-then-up branch; this numbering is how a resumed
		/// call finds its loop again.
		/// </summary>
		void IAsyncStateMachine.MoveNext()
		{
			// A negative num marks a fresh entry; a resumed call carries the state number saved
			// before it suspended.
			int num = this.ima;
			OptimizeGamesV imc = this.imc;
			try
			{
				TaskAwaiter<double> taskAwaiter = default(TaskAwaiter<double>);
				TaskAwaiter taskAwaiter2 = default(TaskAwaiter);
				int branch;
				if (num < 0)
				{
					// ime is created once per call and handed to every step object below (hno,
					// hnq, hns, hnu), so all steps share the same owner and side.
					this.ime = new ajz();
					this.ime.hni = this.imc;
					this.ime.side = this.side;
					// With stage 1, three ime delegates are started on the thread pool; their
					// tasks are neither kept nor awaited, so they run alongside the steps.
					if (this.stage == 1)
					{
						Task.Run(new Func<Task>(this.ime.hnj));
						Task.Run(new Func<Task>(this.ime.hnk));
						Task.Run(new Func<Task>(this.ime.hnl));
					}

					// side false gives branch 2 whatever stage is; side true with stage other than
					// 1 gives branch 1; side true with stage 1 gives branch 0. Example: side=true,
					// stage=2 gives branch 1.
					if (!this.ime.side)
					{
						branch = 2;
					}
					else if (this.stage != 1)
					{
						branch = 1;
					}
					else
					{
						branch = 0;
					}
				}
				else if (num <= 2)
				{
					branch = 0;
				}
				else if (num <= 4)
				{
					branch = 1;
				}
				else
				{
					branch = 2;
				}

				if (branch == 0)
				{
					// State 2 means the final dispatcher call of this branch was pending, so
					// resuming skips the loop entirely.
					if (num == 2)
					{
						taskAwaiter2 = this.imj;
						this.imj = default(TaskAwaiter);
						num = (this.ima = -1);
					}
					else
					{
						if (num < 0)
						{
							// The loop value starts at 1.0 and drops by 0.2 while it is at or
							// above 0.0. That is nominally 1.0, 0.8, 0.6, 0.4, 0.2 and a last
							// value at or near 0.0, since 0.2 has no exact binary form.
							this.imd = new aka();
							this.imd.hno = this.ime;
							this.imd.i = 1.0;
						}

						while (this.imd.i >= 0.0)
						{
							// State 1 means the delay was pending and state 0 means the dispatcher
							// call was pending. In both cases the saved awaiter is taken back and
							// its field cleared before the step goes on.
							if (num == 1)
							{
								taskAwaiter2 = this.imj;
								this.imj = default(TaskAwaiter);
								num = (this.ima = -1);
							}
							else
							{
								if (num == 0)
								{
									taskAwaiter = this.imi;
									this.imi = default(TaskAwaiter<double>);
									num = (this.ima = -1);
								}
								else
								{
									// InvokeAsync queues the delegate on the view's dispatcher,
									// and the step continues only after it has run, so steps never
									// overlap.
									taskAwaiter = imc.Dispatcher.InvokeAsync<double>(new Func<double>(this.imd.hnp)).GetAwaiter();
									if (!taskAwaiter.IsCompleted)
									{
										num = (this.ima = 0);
										this.imi = taskAwaiter;
										this.imb.AwaitUnsafeOnCompleted<TaskAwaiter<double>, OptimizeGamesV.apw>(ref taskAwaiter, ref this);
										return;
									}
								}

								// The double is read only so that an exception from the dispatcher
								// call surfaces here; its value is discarded.
								taskAwaiter.GetResult();
								// A 1 ms delay yields between steps; the real pause depends on the
								// system timer resolution.
								taskAwaiter2 = Task.Delay(1).GetAwaiter();
								if (!taskAwaiter2.IsCompleted)
								{
									num = (this.ima = 1);
									this.imj = taskAwaiter2;
									this.imb.AwaitUnsafeOnCompleted<TaskAwaiter, OptimizeGamesV.apw>(ref taskAwaiter2, ref this);
									return;
								}
							}

							taskAwaiter2.GetResult();
							this.imd.i -= 0.2;
						}

						this.imd = null;
						// After the loop the step object is dropped and ime.hnm runs once on the
						// UI thread; only when it has finished does control reach donechange.
						taskAwaiter2 = imc.Dispatcher.InvokeAsync(new Action(this.ime.hnm)).GetAwaiter();
						if (!taskAwaiter2.IsCompleted)
						{
							num = (this.ima = 2);
							this.imj = taskAwaiter2;
							this.imb.AwaitUnsafeOnCompleted<TaskAwaiter, OptimizeGamesV.apw>(ref taskAwaiter2, ref this);
							return;
						}
					}

					taskAwaiter2.GetResult();
				}
				else if (branch == 1)
				{
					// Branch 1 counts up from 0.0 to 1.0 in 0.2 steps with the same two awaits,
					// using states 3 and 4. It ends by setting current_page to false instead of
					// calling back into ime.
					if (num < 0)
					{
						this.imf = new akb();
						this.imf.hnq = this.ime;
						this.imf.i = 0.0;
					}

					while (this.imf.i <= 1.0)
					{
						if (num == 4)
						{
							taskAwaiter2 = this.imj;
							this.imj = default(TaskAwaiter);
							num = (this.ima = -1);
						}
						else
						{
							if (num == 3)
							{
								taskAwaiter = this.imi;
								this.imi = default(TaskAwaiter<double>);
								num = (this.ima = -1);
							}
							else
							{
								taskAwaiter = imc.Dispatcher.InvokeAsync<double>(new Func<double>(this.imf.hnr)).GetAwaiter();
								if (!taskAwaiter.IsCompleted)
								{
									num = (this.ima = 3);
									this.imi = taskAwaiter;
									this.imb.AwaitUnsafeOnCompleted<TaskAwaiter<double>, OptimizeGamesV.apw>(ref taskAwaiter, ref this);
									return;
								}
							}

							taskAwaiter.GetResult();
							taskAwaiter2 = Task.Delay(1).GetAwaiter();
							if (!taskAwaiter2.IsCompleted)
							{
								num = (this.ima = 4);
								this.imj = taskAwaiter2;
								this.imb.AwaitUnsafeOnCompleted<TaskAwaiter, OptimizeGamesV.apw>(ref taskAwaiter2, ref this);
								return;
							}
						}

						taskAwaiter2.GetResult();
						this.imf.i += 0.2;
					}

					this.imf = null;
					imc.current_page = false;
				}
				else
				{
					// Branch 2 has two phases. A fresh start and states 5–7 belong to the
					// count-down phase, which ends with ime.hnn. States 8 and 9 resume straight
					// into the count-up phase and skip the first one.
					if (num < 8)
					{
						if (num == 7)
						{
							taskAwaiter2 = this.imj;
							this.imj = default(TaskAwaiter);
							num = (this.ima = -1);
						}
						else
						{
							if (num < 0)
							{
								this.img = new OptimizeGamesV.akc();
								this.img.hns = this.ime;
								this.img.i = 1.0;
							}

							while (this.img.i >= 0.0)
							{
								if (num == 6)
								{
									taskAwaiter2 = this.imj;
									this.imj = default(TaskAwaiter);
									num = (this.ima = -1);
								}
								else
								{
									if (num == 5)
									{
										taskAwaiter = this.imi;
										this.imi = default(TaskAwaiter<double>);
										num = (this.ima = -1);
									}
									else
									{
										taskAwaiter = imc.Dispatcher.InvokeAsync<double>(new Func<double>(this.img.hnt)).GetAwaiter();
										if (!taskAwaiter.IsCompleted)
										{
											num = (this.ima = 5);
											this.imi = taskAwaiter;
											this.imb.AwaitUnsafeOnCompleted<TaskAwaiter<double>, OptimizeGamesV.apw>(ref taskAwaiter, ref this);
											return;
										}
									}

									taskAwaiter.GetResult();
									taskAwaiter2 = Task.Delay(1).GetAwaiter();
									if (!taskAwaiter2.IsCompleted)
									{
										num = (this.ima = 6);
										this.imj = taskAwaiter2;
										this.imb.AwaitUnsafeOnCompleted<TaskAwaiter, OptimizeGamesV.apw>(ref taskAwaiter2, ref this);
										return;
									}
								}

								taskAwaiter2.GetResult();
								this.img.i -= 0.2;
							}

							this.img = null;
							taskAwaiter2 = imc.Dispatcher.InvokeAsync(new Action(this.ime.hnn)).GetAwaiter();
							if (!taskAwaiter2.IsCompleted)
							{
								num = (this.ima = 7);
								this.imj = taskAwaiter2;
								this.imb.AwaitUnsafeOnCompleted<TaskAwaiter, OptimizeGamesV.apw>(ref taskAwaiter2, ref this);
								return;
							}
						}

						taskAwaiter2.GetResult();
						// The count-up step object is created only after hnn has completed on the
						// UI thread, so the second phase never starts before it.
						this.imh = new OptimizeGamesV.akd();
						this.imh.hnu = this.ime;
						this.imh.i = 0.0;
					}

					while (this.imh.i <= 1.0)
					{
						if (num == 9)
						{
							taskAwaiter2 = this.imj;
							this.imj = default(TaskAwaiter);
							num = (this.ima = -1);
						}
						else
						{
							if (num == 8)
							{
								taskAwaiter = this.imi;
								this.imi = default(TaskAwaiter<double>);
								num = (this.ima = -1);
							}
							else
							{
								taskAwaiter = imc.Dispatcher.InvokeAsync<double>(new Func<double>(this.imh.hnv)).GetAwaiter();
								if (!taskAwaiter.IsCompleted)
								{
									num = (this.ima = 8);
									this.imi = taskAwaiter;
									this.imb.AwaitUnsafeOnCompleted<TaskAwaiter<double>, OptimizeGamesV.apw>(ref taskAwaiter, ref this);
									return;
								}
							}

							taskAwaiter.GetResult();
							taskAwaiter2 = Task.Delay(1).GetAwaiter();
							if (!taskAwaiter2.IsCompleted)
							{
								num = (this.ima = 9);
								this.imj = taskAwaiter2;
								this.imb.AwaitUnsafeOnCompleted<TaskAwaiter, OptimizeGamesV.apw>(ref taskAwaiter2, ref this);
								return;
							}
						}

						taskAwaiter2.GetResult();
						this.imh.i += 0.2;
					}

					this.imh = null;
					// Branch 2 ends with current_page true, the opposite of branch 1.
					imc.current_page = true;
				}

				// donechange is set after whichever branch finished. It is not reached when a step
				// throws; the exception then goes to the builder and faults the task.
				imc.donechange = true;
			}
			catch (Exception exception)
			{
				// -2 marks the call as finished; ime is released so the shared step state can be
				// collected.
				this.ima = -2;
				this.ime = null;
				this.imb.SetException(exception);
				return;
			}
			this.ima = -2;
			this.ime = null;
			this.imb.SetResult();
		}

		/// <summary>
		/// Passes the boxed instance to the builder so that later resumptions run on that same
		/// copy.
		/// </summary>
		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			this.imb.SetStateMachine(stateMachine);
		}
	}

	/// <summary>
	/// Loads recent-game optimizations only when LastUpdatedGames is empty. Nothing is awaited, so
	/// the whole body runs on the caller's thread before the returned task completes.
	/// Dispatcher.Invoke blocks that thread until amg.hvb has run on the UI thread.
	/// </summary>
	private struct apx : IAsyncStateMachine
	{
		public int imk;

		public AsyncTaskMethodBuilder iml;

		public OptimizeGamesV imm;

		void IAsyncStateMachine.MoveNext()
		{
			OptimizeGamesV imm = this.imm;
			try
			{
				OptimizeGamesV.amg amg = new OptimizeGamesV.amg();
				amg.hva = this.imm;
				// Any existing entries skip both the load and the UI call; the task still
				// completes normally.
				if (imm.LastUpdatedGames.Count == 0)
				{
					optimizeGames optimizeGames = new optimizeGames();
					Functions functions = new Functions();
					// The result is stored on amg, the object whose hvb is run next through the
					// dispatcher.
					amg.lastupdatedgames = optimizeGames.LastUpdatedGamesOptimizations();
					imm.Dispatcher.Invoke(new Action(amg.hvb));
				}
			}
			catch (Exception exception)
			{
				this.imk = -2;
				this.iml.SetException(exception);
				return;
			}
			this.imk = -2;
			this.iml.SetResult();
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			this.iml.SetStateMachine(stateMachine);
		}
	}

	/// <summary>
	/// Walks lastOptimizedIds in order. For each id that matches an entry in processedGames, it
	/// computes a string on the thread pool, stores it as bannerPath and then runs gameBanner.hvy
	/// on the UI thread. The view's _disposed flag is checked before each lookup and again after
	/// the background work, and iteration stops as soon as it is set.
	/// </summary>
	private struct apy : IAsyncStateMachine
	{
		public int imn;

		public AsyncTaskMethodBuilder imo;

		public string[] lastOptimizedIds;

		public OptimizeGamesV imp;

		public List<GameData> processedGames;

		/// <summary>
		/// Per-item object holding the matched game and its bannerPath; it is replaced for each id
		/// and cleared after the UI call.
		/// </summary>
		private amq gameBanner;

		/// <summary>
		/// Shared by both UI awaits: state 0 (hkt) and state 2 (hvy).
		/// </summary>
		private TaskAwaiter uiAwaiter;

		/// <summary>
		/// The array walked by index, taken from lastOptimizedIds once hkt has completed.
		/// </summary>
		private string[] pendingIds;

		/// <summary>
		/// Loop position kept in a field so it survives suspension; it advances after a skipped id
		/// or a completed UI call.
		/// </summary>
		private int index;

		/// <summary>
		/// Parked background computation for state 1.
		/// </summary>
		private ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter bannerAwaiter;

		void IAsyncStateMachine.MoveNext()
		{
			int num = this.imn;
			OptimizeGamesV imp = this.imp;
			try
			{
				// This catch swallows every exception from hkt, the lookups, the background work
				// and the UI calls. The returned task therefore completes successfully, and any
				// ids after a failing one are not processed.
				try
				{
					TaskAwaiter taskAwaiter = default(TaskAwaiter);
					bool proceed = true;
					if (num < 0)
					{
						// Null or empty input ends the call without any UI work.
						if (lastOptimizedIds == null || lastOptimizedIds.Length == 0)
						{
							proceed = false;
						}
						else
						{
							// hkt runs on the UI thread and must finish before any item is
							// processed.
							taskAwaiter = imp.Dispatcher.InvokeAsync(new Action(imp.hkt)).GetAwaiter();
							if (!taskAwaiter.IsCompleted)
							{
								num = (imn = 0);
								uiAwaiter = taskAwaiter;
								imo.AwaitUnsafeOnCompleted<TaskAwaiter, OptimizeGamesV.apy>(ref taskAwaiter, ref this);
								return;
							}
						}
					}
					else if (num == 0)
					{
						taskAwaiter = uiAwaiter;
						uiAwaiter = default(TaskAwaiter);
						num = (imn = -1);
					}

					if (proceed)
					{
						if (num < 0)
						{
							taskAwaiter.GetResult();
							pendingIds = lastOptimizedIds;
							index = 0;
						}

						while (index < pendingIds.Length)
						{
							ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter configuredTaskAwaiter = default(ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter);
							if (num < 0)
							{
								OptimizeGamesV.amp amp = new OptimizeGamesV.amp();
								amp.hvu = imp;
								amp.gameId = pendingIds[index];
								gameBanner = new OptimizeGamesV.amq();
								gameBanner.hvw = amp;
								// First disposal check; breaking here ends the call without an
								// error.
								if (imp._disposed)
								{
									proceed = false;
									break;
								}

								// FirstOrDefault with hvw.hvv picks the first matching game. With
								// no match the id is skipped without any background work or UI
								// call.
								gameBanner.game = Enumerable.FirstOrDefault<GameData>(processedGames, new Func<GameData, bool>(gameBanner.hvw.hvv));
								if (gameBanner.game == null)
								{
									index++;
									continue;
								}

								// ConfigureAwait(true) resumes on the captured synchronization
								// context, if there was one when the call began.
								configuredTaskAwaiter = Task.Run<string>(new Func<string>(gameBanner.hvx)).ConfigureAwait(true).GetAwaiter();
								if (!configuredTaskAwaiter.IsCompleted)
								{
									num = (imn = 1);
									bannerAwaiter = configuredTaskAwaiter;
									imo.AwaitUnsafeOnCompleted<ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter, OptimizeGamesV.apy>(ref configuredTaskAwaiter, ref this);
									return;
								}
							}
							else if (num == 1)
							{
								configuredTaskAwaiter = bannerAwaiter;
								bannerAwaiter = default(ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter);
								num = (imn = -1);
							}

							if (num < 0)
							{
								string bannerPath = configuredTaskAwaiter.GetResult();
								gameBanner.bannerPath = bannerPath;
								// The flag is read again because the background work can run for
								// any length of time; if it is set, the UI update is skipped.
								if (imp._disposed)
								{
									proceed = false;
									break;
								}

								taskAwaiter = imp.Dispatcher.InvokeAsync(new Action(gameBanner.hvy)).GetAwaiter();
								if (!taskAwaiter.IsCompleted)
								{
									num = (imn = 2);
									uiAwaiter = taskAwaiter;
									imo.AwaitUnsafeOnCompleted<TaskAwaiter, OptimizeGamesV.apy>(ref taskAwaiter, ref this);
									return;
								}
							}
							else
							{
								// Only state 2 reaches here, meaning the hvy call had been
								// pending.
								taskAwaiter = uiAwaiter;
								uiAwaiter = default(TaskAwaiter);
								num = (imn = -1);
							}

							taskAwaiter.GetResult();
							gameBanner = null;
							index++;
						}

						if (proceed)
						{
							pendingIds = null;
						}
					}
				}
				catch (Exception)
				{
				}
			}
			catch (Exception exception)
			{
				this.imn = -2;
				this.imo.SetException(exception);
				return;
			}
			this.imn = -2;
			this.imo.SetResult();
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			this.imo.SetStateMachine(stateMachine);
		}
	}

	/// <summary>
	/// Rebuilds the Minecraft mod-loader tiles for the current minecraft_version. Each call takes a
	/// new sequence number and looks the version up in _mcLoaderCache under _mcLoaderCacheLock. On
	/// a miss it shows a placeholder tile while loaderState.hun runs on the thread pool. A result
	/// is cached and shown only if no newer call has started and minecraft_version still matches.
	/// </summary>
	private struct apz : IAsyncStateMachine
	{
		public int imv;

		public AsyncTaskMethodBuilder imw;

		public OptimizeGamesV imx;

		/// <summary>
		/// Holds versionCapture, the version the background lookup was started for.
		/// </summary>
		private amc loaderState;

		/// <summary>
		/// This call's sequence number, compared with the shared counter to tell whether a newer
		/// call has replaced it.
		/// </summary>
		private int showSeq;

		private ConfiguredTaskAwaitable<McLoaderIds>.ConfiguredTaskAwaiter loaderAwaiter;

		void IAsyncStateMachine.MoveNext()
		{
			int num = this.imv;
			OptimizeGamesV imx = this.imx;
			try
			{
				ConfiguredTaskAwaitable<McLoaderIds>.ConfiguredTaskAwaiter configuredTaskAwaiter = default(ConfiguredTaskAwaitable<McLoaderIds>.ConfiguredTaskAwaiter);
				bool loading = false;
				if (num != 0)
				{
					this.loaderState = new OptimizeGamesV.amc();
					// Interlocked.Increment gives each call a distinct number even when calls
					// overlap. Example: calls A and B take 5 and 6. When A's lookup returns, 5 is
					// not 6, so A's result is neither cached nor shown.
					this.showSeq = Interlocked.Increment(ref imx._mcLoaderShowSeq);
					string text = imx.minecraft_version;
					// Old tiles, selection and ids are cleared before any lookup, so none remain
					// while the new lookup is pending. The four id strings all become empty.
					imx.MinecraftModBaseTiles.Children.Clear();
					imx._selectedMcModBaseTile = null;
					imx.OptimizeBtnClick.Visibility = Visibility.Collapsed;
					imx.modsid = "";
					imx.forgeid = "";
					imx.fabricid = "";
					imx.neoforgeid = "";
					// A blank or whitespace version hides the section and skips the lookup.
					if (string.IsNullOrWhiteSpace(text))
					{
						imx.ChooseModBase.Visibility = Visibility.Collapsed;
					}
					else
					{
						McLoaderIds mcLoaderIds = null;
						// The cache is read under the lock and the value copied out, so tiles are
						// applied outside the lock.
						object @lock = imx._mcLoaderCacheLock;
						lock (@lock)
						{
							McLoaderIds mcLoaderIds2;
							if (imx._mcLoaderCache.TryGetValue(text, out mcLoaderIds2))
							{
								mcLoaderIds = mcLoaderIds2;
							}
						}

						if (mcLoaderIds != null)
						{
							// The version is compared without regard to letter case, so a version
							// that differs only in case still counts as current.
							if (this.showSeq == imx._mcLoaderShowSeq && string.Equals(text, imx.minecraft_version, StringComparison.OrdinalIgnoreCase))
							{
								imx.ApplyMcLoaderTiles(mcLoaderIds);
							}
						}
						else
						{
							imx.ChooseModBase.Visibility = Visibility.Visible;

							// Placeholder tile shown during the lookup; it ignores clicks and
							// shows an arrow cursor.
							Border border = imx.CreateMinecraftTile("…", true);
							border.IsHitTestVisible = false;
							border.Cursor = Cursors.Arrow;
							imx.MinecraftModBaseTiles.Children.Add(border);
							// The version is captured before the background run, so the later
							// check compares against the version this lookup served, not whatever
							// minecraft_version holds by then.
							this.loaderState.versionCapture = text;
							configuredTaskAwaiter = Task.Run<McLoaderIds>(new Func<McLoaderIds>(this.loaderState.hun)).ConfigureAwait(true).GetAwaiter();
							if (!configuredTaskAwaiter.IsCompleted)
							{
								num = (this.imv = 0);
								this.loaderAwaiter = configuredTaskAwaiter;
								this.imw.AwaitUnsafeOnCompleted<ConfiguredTaskAwaitable<McLoaderIds>.ConfiguredTaskAwaiter, OptimizeGamesV.apz>(ref configuredTaskAwaiter, ref this);
								return;
							}

							// The lookup already finished, so the result is handled without
							// suspending.
							loading = true;
						}
					}
				}
				else
				{
					configuredTaskAwaiter = this.loaderAwaiter;
					this.loaderAwaiter = default(ConfiguredTaskAwaitable<McLoaderIds>.ConfiguredTaskAwaiter);
					num = (this.imv = -1);
					loading = true;
				}

				if (loading)
				{
					// GetResult rethrows a failure from the background lookup; it reaches the
					// outer catch and the task faults without caching anything.
					McLoaderIds mcLoaderIds3 = configuredTaskAwaiter.GetResult();
					if (this.showSeq == imx._mcLoaderShowSeq && string.Equals(this.loaderState.versionCapture, imx.minecraft_version, StringComparison.OrdinalIgnoreCase))
					{
						object @lock = imx._mcLoaderCacheLock;
						lock (@lock)
						{
							// A null result is stored and shown as an empty McLoaderIds, so the
							// next call for this version hits the cache instead of repeating the
							// lookup.
							imx._mcLoaderCache[this.loaderState.versionCapture] = mcLoaderIds3 ?? new McLoaderIds();
						}

						imx.ApplyMcLoaderTiles(mcLoaderIds3 ?? new McLoaderIds());
					}
				}
			}
			catch (Exception exception)
			{
				this.imv = -2;
				this.loaderState = null;
				this.imw.SetException(exception);
				return;
			}
			this.imv = -2;
			this.loaderState = null;
			this.imw.SetResult();
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			this.imw.SetStateMachine(stateMachine);
		}
	}

	/// <summary>
	/// Launch handler declared async void, guarded by lockstart. When startcommand is not empty, it
	/// captures the texts of GAMEID, Right_name and GAMEEXE and awaits StartApp. It then records
	/// the run in lastrungamesnew.txt.
	/// </summary>
	private struct aqa : IAsyncStateMachine
	{
		public int inb;

		public AsyncVoidMethodBuilder inc;

		public OptimizeGamesV ind;

		private string gameId;

		private string gameName;

		private string gameExe;

		private TaskAwaiter startAwaiter;

		void IAsyncStateMachine.MoveNext()
		{
			int num = this.inb;
			OptimizeGamesV ind = this.ind;
			try
			{
				// A fresh call while lockstart is set returns without doing anything. A resumed
				// call in state 0 passes, because that call set the flag itself.
				if (num == 0 || !ind.lockstart)
				{
					if (num != 0)
					{
						ind.lockstart = true;
					}

					try
					{
						// Errors from the launch or the file access are written to the console and
						// not rethrown.
						try
						{
							TaskAwaiter taskAwaiter = default(TaskAwaiter);
							bool started = true;
							if (num != 0)
							{
								// An empty startcommand skips both the launch and the history
								// update; the finally block still clears lockstart.
								if (ind.startcommand != "")
								{
									this.gameId = ind.GAMEID.Text;
									this.gameName = ind.Right_name.Text;
									this.gameExe = ind.GAMEEXE.Text;
									// The texts are copied into fields before the await, so the
									// history entry matches what was launched even if the controls
									// change meanwhile.
									taskAwaiter = new Addons().StartApp(this.gameName, this.gameExe, ind.startcommand, false, null, null, TrayUrlBrowserMode.ReuseTab, null).GetAwaiter();
									if (!taskAwaiter.IsCompleted)
									{
										num = (this.inb = 0);
										this.startAwaiter = taskAwaiter;
										this.inc.AwaitUnsafeOnCompleted<TaskAwaiter, OptimizeGamesV.aqa>(ref taskAwaiter, ref this);
										return;
									}
								}
								else
								{
									started = false;
								}
							}
							else
							{
								taskAwaiter = this.startAwaiter;
								this.startAwaiter = default(TaskAwaiter);
								num = (this.inb = -1);
							}

							if (started)
							{
								taskAwaiter.GetResult();

								// The history is read after the launch completes, and startcommand
								// is read again here, after the await.
								List<string> source = TempDataVault.ReadLines("lastrungamesnew.txt").ToList<string>();
								// Entry format is id|name|exe|command. Example: 12, Game, game.exe
								// and run give "12|Game|game.exe|run".
								string text = this.gameId + "|" + this.gameName + "|" + this.gameExe + "|" + ind.startcommand;

								// An identical entry already in the file leaves the file
								// unchanged, and its position is not updated.
								if (source.Contains(text))
								{
									ind.lockstart = false;
								}
								else
								{
									// With 10 lines the oldest is dropped and the append brings
									// the count back to 10. With 9 lines nothing is dropped and
									// the append makes 10. At most one line is removed per call.
									if (source.Count > 9)
									{
										source.RemoveAt(0);
									}

									source.Add(text);
									TempDataVault.WriteLines("lastrungamesnew.txt", source);
									this.gameId = null;
									this.gameName = null;
									this.gameExe = null;
								}
							}
						}
						catch (Exception ex)
						{
							Console.WriteLine("Wystąpił błąd: " + ex.Message);
						}
					}
					finally
					{
						// num is negative when the method finishes but 0 when it suspends.
						// lockstart therefore stays set across the await and is cleared only at
						// the end.
						if (num < 0)
						{
							ind.lockstart = false;
						}
					}
				}
			}
			catch (Exception exception)
			{
				this.inb = -2;
				this.inc.SetException(exception);
				return;
			}
			this.inb = -2;
			this.inc.SetResult();
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			this.inc.SetStateMachine(stateMachine);
		}
	}

	/// <summary>
	/// Finds an installed game by name and starts it. If the first out flag of
	/// FindPathIfGameIsInstalled is true, it starts an Epic launcher URI. If the folder is outside
	/// steamapps, it runs a search through searchState.hqq. Otherwise it starts a Steam run URI
	/// from FindSteamAppId, falling back to searchState.hqp when no app id is found. A missing
	/// result shows a message on the UI thread, and lockstart is cleared when the method ends.
	/// </summary>
	private struct aqb : IAsyncStateMachine
	{
		public int ini;

		public AsyncTaskMethodBuilder inj;

		public OptimizeGamesV ink;

		public string exename;

		public CancellationToken cancellationToken;

		public string gamename;

		/// <summary>
		/// Created only on the Steam path; holds appId.
		/// </summary>
		private aky steamState;

		/// <summary>
		/// Search inputs (owner, exename, token) and installedFolder; created once per call.
		/// </summary>
		private akw searchState;

		/// <summary>
		/// One slot for both background searches, states 0 and 1, since only one can be pending at
		/// a time.
		/// </summary>
		private TaskAwaiter<string> pathAwaiter;

		void IAsyncStateMachine.MoveNext()
		{
			// flag and text are out values of the install lookup and are set only on the first
			// entry. A resumed call never needs them, because states 0 and 1 lie outside the Epic
			// path.
			bool flag = false;
			string text = null;
			int num = this.ini;
			OptimizeGamesV ink = this.ink;
			try
			{
				bool proceed = true;
				if (num != 0 && num != 1)
				{
					this.searchState = new OptimizeGamesV.akw();
					this.searchState.hqo = this.ink;
					this.searchState.exename = this.exename;
					this.searchState.cancellationToken = this.cancellationToken;
					optimizeGames optimizeGames = new optimizeGames();
					string otherInfo;
					this.searchState.installedFolder = optimizeGames.FindPathIfGameIsInstalled(this.gamename, out flag, out text, out otherInfo);

					// "no" or an empty string counts as not installed: lockstart is released and
					// nothing is started.
					if (this.searchState.installedFolder == "no" || this.searchState.installedFolder == "")
					{
						ink.lockstart = false;
						proceed = false;
					}
				}

				if (proceed)
				{
					try
					{
						// Cancellation and other errors from the search or the process start are
						// logged to the console and not rethrown, so the returned task completes
						// normally.
						try
						{
							if (num < 0 && flag)
							{
								OptimizeGamesV.akx akx = new OptimizeGamesV.akx();
								akx.hqr = this.searchState;
								akx.epicCommand = "com.epicgames.launcher://apps/" + text + "?action=launch";
								// akx.hqs runs synchronously on the UI thread before the URI is
								// started.
								ink.Dispatcher.Invoke(new Action(akx.hqs));
								Process.Start(akx.epicCommand);
							}
							else if (num == 1 || (num < 0 && !this.searchState.installedFolder.Contains("steamapps")))
							{
								TaskAwaiter<string> taskAwaiter;
								if (num != 1)
								{
									// There is no ConfigureAwait here, so the continuation resumes
									// on the captured context.
									taskAwaiter = Task.Run<string>(new Func<string>(this.searchState.hqq)).GetAwaiter();
									if (!taskAwaiter.IsCompleted)
									{
										num = (this.ini = 1);
										this.pathAwaiter = taskAwaiter;
										this.inj.AwaitUnsafeOnCompleted<TaskAwaiter<string>, OptimizeGamesV.aqb>(ref taskAwaiter, ref this);
										return;
									}
								}
								else
								{
									taskAwaiter = this.pathAwaiter;
									this.pathAwaiter = default(TaskAwaiter<string>);
									num = (this.ini = -1);
								}

								string result = taskAwaiter.GetResult();
								// A non-empty result is started as a process; a null or empty
								// result shows the not-found message instead.
								if (!string.IsNullOrEmpty(result))
								{
									Process.Start(result);
								}
								else
								{
									OptimizeGamesV.ala ala = new OptimizeGamesV.ala();
									ala.hqx = this.searchState;
									ala.msg = "Not found: ";
									// The message prefix is English unless lang is exactly
									// "pl-PL".
									if (ink.lang == "pl-PL")
									{
										ala.msg = "nie znaleziono: ";
									}

									ink.Dispatcher.Invoke(new Action(ala.hqy));
								}
							}
							else
							{
								if (num < 0)
								{
									this.steamState = new OptimizeGamesV.aky();
									this.steamState.hqt = this.searchState;
									// Computed only on a fresh entry; a resume in state 0 reuses
									// the stored steamState.
									this.steamState.appId = ink.FindSteamAppId(this.steamState.hqt.installedFolder, this.gamename);
								}

								if (!string.IsNullOrEmpty(this.steamState.appId))
								{
									string fileName = "steam://run/" + this.steamState.appId;
									ink.Dispatcher.Invoke(new Action(this.steamState.hqu));
									Process.Start(fileName);
								}
								else
								{
									TaskAwaiter<string> taskAwaiter2;
									if (num < 0)
									{
										// With no app id the search falls back to hqp on the
										// thread pool and uses state 0.
										taskAwaiter2 = Task.Run<string>(new Func<string>(this.steamState.hqt.hqp)).GetAwaiter();
										if (!taskAwaiter2.IsCompleted)
										{
											num = (this.ini = 0);
											this.pathAwaiter = taskAwaiter2;
											this.inj.AwaitUnsafeOnCompleted<TaskAwaiter<string>, OptimizeGamesV.aqb>(ref taskAwaiter2, ref this);
											return;
										}
									}
									else
									{
										taskAwaiter2 = this.pathAwaiter;
										this.pathAwaiter = default(TaskAwaiter<string>);
										num = (this.ini = -1);
									}

									string text3 = taskAwaiter2.GetResult();
									if (!string.IsNullOrEmpty(text3))
									{
										Process.Start(text3);
									}
									else
									{
										OptimizeGamesV.akz akz = new OptimizeGamesV.akz();
										akz.hqv = this.steamState;
										akz.msg = "Not found: ";
										if (ink.lang == "pl-PL")
										{
											akz.msg = "nie znaleziono: ";
										}

										ink.Dispatcher.Invoke(new Action(akz.hqw));
									}
								}

								this.steamState = null;
							}
						}
						catch (OperationCanceledException)
						{
							Console.WriteLine("Operacja wyszukiwania została anulowana.");
						}
						catch (Exception ex)
						{
							Console.WriteLine("Błąd: " + ex.Message);
						}
					}
					finally
					{
						// As in the launch handler, lockstart is cleared only when the method
						// ends, not when it suspends.
						if (num < 0)
						{
							ink.lockstart = false;
						}
					}
				}
			}
			catch (Exception exception)
			{
				this.ini = -2;
				this.searchState = null;
				this.inj.SetException(exception);
				return;
			}
			this.ini = -2;
			this.searchState = null;
			this.inj.SetResult();
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			this.inj.SetStateMachine(stateMachine);
		}
	}

	private partial struct aqc : IAsyncStateMachine
	{
		/// <summary>
		/// Same layout as the other structs here: state, Task builder and owning view, followed by
		/// the call's arguments.
		/// </summary>
		public int ino;

		public AsyncTaskMethodBuilder inp;

		public OptimizeGamesV inq;

		public string id;

		public string name;

		public string exe;

		public string imgurl;

		public string func;

		public string pathneed;

		public string pathneed_steam;

		public string cfg_counter_versions;

		public bool small;

		private TaskAwaiter inr;
	}
}
