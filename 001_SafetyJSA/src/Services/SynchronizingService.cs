/*
 * Copies one JSA topic and its child records between two IDataProvider instances. A download reads
 * from _Service and saves into _Database, and an upload reads from _Database and saves to
 * _Service, with IsSynchronizing set on both providers while either call runs. A download starts
 * seven part-downloads at once. An upload first saves the topic to learn its server id, runs six
 * part-uploads with that id, and finally saves the topic locally with Modified cleared. Negative
 * ids mark records not yet on the server; they are sent as 0, and the ids returned from Save are
 * passed down to child records.
 */
#nullable enable

using SafetyJSA.LocalizationResources;
using SafetyJSA.Models;

using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using System;
using Sentry;

namespace SafetyJSA.Services
{
	public class SynchronizingService
	{
		private readonly IDataProvider _Database;
		private readonly IDataProvider _Service;

		/// <summary>
		/// The parts run concurrently, so a subscriber can receive their messages interleaved.
		/// </summary>
		public event EventHandler<SynchronizingProgressEventArgs>? Progress;

		public SynchronizingService(IDataProvider database, IDataProvider service)
		{
			_Database = database;
			_Service = service;
		}

		/// <summary>
		/// All seven calls start before any is awaited, so they write to _Database concurrently,
		/// and the completion message follows only when every one has finished.
		/// </summary>
		public async Task DownloadJSA(int topicId)
		{
			_Database.IsSynchronizing = true;
			_Service.IsSynchronizing = true;

			var tasks = new List<Task>
			{
				DownloadTopic(topicId),
				DownloadTasks(topicId),
				DownloadTrainings(topicId),
				DownloadPpe(topicId),
				DownloadChemicals(topicId),
				DownloadPhotos(topicId),
				DownloadUsers(topicId)
			};

			await Task.WhenAll(tasks);

			_Database.IsSynchronizing = false;
			_Service.IsSynchronizing = false;

			OnProgress(AppResources.LogDownloadComplete);
		}

		/// <summary>
		/// The topic must be saved first because every part uses its server id. For example, a
		/// local topic -3 is sent as 0, the server returns, say, 57, and all parts then read and
		/// send their rows under 57, which is also the return value.
		/// </summary>
		public async Task<int> UploadJSA(int topicId)
		{
			_Database.IsSynchronizing = true;
			_Service.IsSynchronizing = true;

			var topic = await UploadTopic(topicId);

			var tasks = new List<Task>
			{
				UploadTasks(topic.TopicId, topic),
				UploadPpe(topic),
				UploadTrainings(topic),
				UploadChemicals(topic),
				UploadPhotos(topic),
				UploadUsersAndSignatures(topic)
			};

			await Task.WhenAll(tasks);

			// Runs only after every part has finished, and marks the topic as no longer changed
			// locally.
			topic.Modified = 0;
			await _Database.Save(topic, 0);

			_Database.IsSynchronizing = false;
			_Service.IsSynchronizing = false;

			OnProgress(AppResources.LogUploadComplete);

			return topic.TopicId;
		}

		private async Task UploadUsersAndSignatures(Topic topic)
		{
			OnProgress(AppResources.LogUploadingJSATopicUsers);

			var users = await _Database.GetUsersForSync(topic.TopicId);

			await _Service.Save(topic.TopicId, users);

			OnProgress(AppResources.LogUploadingJSATopicSignatures);

			var userSignatures = users.Where(x => !string.IsNullOrWhiteSpace(x.SignatureFile));

			foreach (var s in userSignatures)
			{
				// A deleted signature is removed on the server without reading its file.
				if (s.Delete == 1)
				{
					await _Service.DeleteSignature(topic.TopicId, s.UserId.ToString());

					continue;
				}

				var sigFile = File.ReadAllBytes(s.SignatureFile);

				await _Service.SaveSignature(topic.TopicId, s.UserId.ToString(), sigFile);
			}
		}

		private async Task UploadPhotos(Topic topic)
		{
			OnProgress(AppResources.LogUploadingJSATopicPhotos);

			var topicPhotos = await _Database.GetPhotosForSync(topic.TopicId);

			foreach (var p in topicPhotos)
			{
				if (p.Delete == 1)
					await _Service.Delete(topic.TopicId, p);
				else if (p.Modified == 1 || p.PictureId < 0)
				{
					if (p.PictureId < 0)
						p.PictureId = 0;

					var photoFile = File.ReadAllBytes(p.File);

					await _Service.Save(topic.TopicId, p, photoFile);
				}
			}
		}

		private async Task UploadChemicals(Topic topic)
		{
			OnProgress(AppResources.LogUploadingJSATopicChemicals);

			var topicChemicals = await _Database.GetChemicalsForSync(topic.TopicId);

			foreach (var c in topicChemicals)
			{
				if (c.Delete == 1)
					await _Service.Delete(topic.TopicId, c);
				else if (c.TopicChemicalId <= 0)
				{
					c.TopicChemicalId = 0;

					await _Service.Save(topic.TopicId, c);
				}
			}
		}

		private async Task UploadTrainings(Topic topic)
		{
			OnProgress(AppResources.LogUploadingJSATopicTraining);

			var trainings = await _Database.GetTrainingsForSync(topic.TopicId);

			foreach (var t in trainings)
			{
				if (t.Delete == 1)
					await _Service.Delete(topic.TopicId, t);
				else
				{
					if (t.TopicReqTrainingId < 0)
						t.TopicReqTrainingId = 0;

					await _Service.Save(topic.TopicId, t);
				}
			}
		}

		private async Task UploadPpe(Topic topic)
		{
			OnProgress(AppResources.LogUploadingJSATopicPPE);
			var ppes = await _Database.GetPPEForSync(topic.TopicId);

			foreach (var ppe in ppes)
			{
				if (ppe.Delete == 1)
					await _Service.Delete(topic.TopicId, ppe);
				else
				{
					if (ppe.TopicReqPPEId < 0)
						ppe.TopicReqPPEId = 0;

					await _Service.Save(topic.TopicId, ppe);
				}
			}
		}

		private async Task UploadTasks(int topicId, Topic topic)
		{
			OnProgress(AppResources.LogUploadingJSATopicTasks);

			var tasks = await _Database.GetTasksForSync(topicId);

			foreach (var t in tasks)
			{
				if (t.Delete == 1)
					await _Service.Delete(topic.TopicId, t);
				else
				{
					// The hazards are looked up by the local task id before it is zeroed. For
					// example, task -2 is read as -2 and sent as 0, and the id the server returns,
					// say 14, becomes each hazard's TaskId.
					var localTaskId = t.TaskId;

					var hazards = await _Database.GetTaskHazardsForSync(topicId, localTaskId);

					if (localTaskId < 0)
						t.TaskId = 0;

					var taskId = await _Service.Save(topic.TopicId, t);

					foreach (var hazard in hazards)
					{
						hazard.TaskId = taskId;

						if (hazard.Delete == 1)
							await _Service.Delete(topic.TopicId, hazard);
						else
						{
							var localHazardId = hazard.TaskHazardId;

							if (localHazardId < 0)
								hazard.TaskHazardId = 0;

							// localHazardId still holds the original id, because
							// hazard.TaskHazardId may already be 0 here.
							var controls = await _Database.GetTaskHazardControlsForSync(topic.TopicId, localTaskId, localHazardId);

							var taskHazardId = await _Service.Save(topic.TopicId, hazard);

							foreach (var control in controls)
							{
								control.TaskId = taskId;
								control.TaskHazardId = taskHazardId;

								if (control.Delete == 1)
									await _Service.Delete(topic.TopicId, control);
								else
								{
									if (control.TaskHazardControlId < 0)
										control.TaskHazardControlId = 0;

									await _Service.Save(topic.TopicId, control);
								}
							}
						}
					}
				}
			}
		}

		private async Task<Topic> UploadTopic(int topicId)
		{
			OnProgress(AppResources.LogUploadingJSATopic);

			var topic = await _Database.GetTopic(topicId);

			// The test uses the parameter, so only a locally created topic is sent as new.
			if (topicId < 0)
				topic.TopicId = 0;

			var newId = await _Service.Save(topic, 0);

			// For a new topic, UpdateTopicId is called with the old and new ids before UploadJSA
			// starts the parts, which read their rows by the new id.
			if (topic.TopicId <= 0)
			{
				await _Database.UpdateTopicId(topicId, newId);

				topic.TopicId = newId;
			}

			return topic;
		}

		private async Task DownloadUsers(int topicId)
		{
			OnProgress(AppResources.LogDownloadingJSAUsers);

			var users = await _Service.GetUsers(topicId, null);

			// Only users whose Selected is "1" are kept. UserId arrives as a string, and int.Parse
			// throws on a non-numeric value.
			var selectedUsers = users
				.Where(x => x.Selected == "1")
				.Select(x => new TopicUser
				{
					TopicId = topicId,
					UserId = int.Parse(x.UserId),
					SignatureFile = x.SignatureFile
				}).ToList();

			await _Database.Save(topicId, selectedUsers);
		}

		private async Task DownloadPhotos(int topicId)
		{
			OnProgress(AppResources.LogDownloadingJSAPhotos);

			var photos = await _Service.GetPhotos(topicId);

			await _Database.Save(topicId, photos);
		}

		private async Task DownloadChemicals(int topicId)
		{
			OnProgress(AppResources.LogDownloadingJSAChemicals);

			// Only rows with a positive id are stored locally.
			var chemicals = (await _Service.GetChemicals(topicId))
				.Where(x => x.TopicChemicalId > 0).ToList();

			await _Database.Save(topicId, chemicals);
		}

		private async Task DownloadPpe(int topicId)
		{
			OnProgress(AppResources.LogDownloadingJSAPPE);

			var ppes = (await _Service.GetPPE(topicId))
				.Where(x => x.TopicReqPPEId > 0).ToList();

			await _Database.Save(topicId, ppes);
		}

		private async Task DownloadTrainings(int topicId)
		{
			OnProgress(AppResources.LogDownloadingJSATraining);

			var trainings = (await _Service.GetTrainings(topicId))
				.Where(x => x.TopicReqTrainingId > 0).ToList();

			await _Database.Save(topicId, trainings);
		}

		private async Task DownloadTasks(int topicId)
		{
			OnProgress(AppResources.LogDownloadingJSATasks);

			var tasks = await _Service.GetTasks(topicId);

			await _Database.Save(topicId, tasks);

			OnProgress(AppResources.LogDownloadingJSAHazards);

			foreach (var task in tasks)
			{
				// Hazards and controls are fetched one task and one hazard at a time, in sequence,
				// and HazardId is parsed with int.Parse for the control lookup.
				var hazards = (await _Service.GetTaskHazards(topicId, task.TaskId))
					.Where(x => x.TaskHazardId > 0).ToList();

				await _Database.Save(topicId, task.TaskId, hazards);

				foreach (var hazard in hazards)
				{
					var controls = (await _Service.GetTaskHazardControls(topicId, task.TaskId, int.Parse(hazard.HazardId), hazard.TaskHazardId))
						.Where(x => x.TaskHazardControlId > 0).ToList();

					await _Database.Save(topicId, task.TaskId, hazard.TaskHazardId, controls);
				}
			}
		}

		private async Task DownloadTopic(int topicId)
		{
			OnProgress(AppResources.LogDownloadingJSATopic);

			var topic = await _Service.GetTopic(topicId);

			await _Database.Save(topic, 0);
		}

		private void OnProgress(string message)
		{
			// With no subscriber, Progress is null and nothing is raised.
			Progress?.Invoke(this, new SynchronizingProgressEventArgs(message));
		}
	}

	public class SynchronizingProgressEventArgs : EventArgs
	{
		public string Message { get; }

		public SynchronizingProgressEventArgs(string message)
		{
			Message = message;
		}
	}
}
