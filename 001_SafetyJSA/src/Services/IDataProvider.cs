/*
 * Sets out how JSA data is read and saved by topic id. The data nests: topic, then task, then task
 * hazard, then control. Each deeper call takes the ids of the levels above it. Most reads come in
 * a plain form and a ...ForSync form. Saves of whole lists by topic fill an offline store.
 * IsSynchronizing can be set by callers, but SupportsOfflineUse can only be read. Saves that
 * create records return an int: topic header, task, task hazard, new hazard and new control. Other
 * saves and deletes return a bool.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using SafetyJSA.Models;

namespace SafetyJSA.Services;

public interface IDataProvider
{
    bool IsSynchronizing { get; set; }
    bool SupportsOfflineUse { get; }

    /// <summary>
    /// Menu Endpoints
    /// </summary>
    Task<List<Topic>> GetTopics(string searchTerms, int type);
    Task<List<Topic>> GetTopicsForSync();

    /// <summary>
    /// Topic Endpoints
    /// </summary>
    Task<Topic> GetTopic(int topicId);

    Task<List<TopicTask>> GetTasks(int topicId);
    Task<List<TopicTask>> GetTasksForSync(int topicId);

    Task<List<TopicPPE>> GetPPE(int topicId);
    Task<List<TopicPPE>> GetPPEForSync(int topicId);

    Task<List<PPE>> GetPPE();

    Task<List<TopicTraining>> GetTrainings(int topicId);
    Task<List<TopicTraining>> GetTrainingsForSync(int topicId);

    Task<List<Training>> GetTrainings();

    Task<List<TopicChemical>> GetChemicals(int topicId);
    Task<List<TopicChemical>> GetChemicalsForSync(int topicId);

    Task<List<Photo>> GetPhotos(int topicId);
    Task<List<Photo>> GetPhotosForSync(int topicId);

    /// <summary>
    /// These "Save" methods are appropriate for saving a new topic (header)
    /// </summary>
    Task<int> Save(int topicId, int taskId, string description, byte[] photo);
    /// <summary>
    /// bankTopicId is optional and is 0 when left out; GetBanks also returns Topic objects.
    /// </summary>
    Task<int> Save(Topic topic, int bankTopicId = 0);

    /// <summary>
    /// JSA Users Endpoints
    /// </summary>
    Task<List<UserGroup>> GetUserGroups();

    /// <summary>
    /// Filters by an array of group ids as well as the topic. The ForSync form returns TopicUser
    /// records, not JSAUser.
    /// </summary>
    Task<List<JSAUser>> GetUsers(int topicId, int[] groupIds);
    Task<List<TopicUser>> GetUsersForSync(int topicId);

    /// <summary>
    /// The topicId comes last here, unlike the other per-topic overloads. Leaving it out picks the
    /// list-only Save(List&lt;JSAUser&gt;) below.
    /// </summary>
    Task<bool> Save(List<JSAUser> topicUsers, int topicId);
    Task<List<JSAUser>> GetTopicUsers(int topicId);
    /// <summary>
    /// Signatures are keyed by a string user id and sent as raw bytes.
    /// </summary>
    Task<bool> SaveSignature(int topicId, string userId, byte[] signature);
    Task<bool> DeleteSignature(int topicId, string userId);

    Task<bool> Save(int topicId, TopicPPE ppe);

    Task<bool> Delete(int topicId, TopicPPE ppe);

    Task<bool> Save(int topicId, TopicTraining training);

    Task<bool> Delete(int topicId, TopicTraining training);

    Task<List<Chemical>> GetChemicals(int topicId, string searchTerm);

    Task<bool> Save(int topicId, TopicChemical chemical);

    Task<bool> Delete(int topicId, TopicChemical chemical);

    /// <summary>
    /// Returns a bool, while the header Save that takes a description and photo bytes returns an
    /// int.
    /// </summary>
    Task<bool> Save(int topicId, Photo photo, byte[] photoBytes);

    Task<bool> Delete(int topicId, Photo photo);

    /// <summary>
    /// Returns an int, unlike the bool-returning PPE, training and chemical saves.
    /// </summary>
    Task<int> Save(int topicId, TopicTask task);

    Task<bool> Delete(int topicId, TopicTask task);

    Task<bool> UpdateTaskNumber(int topicId, int taskId, int newNumber);

    Task<List<TaskHazard>> GetTaskHazards(int topicId, int taskId);
    Task<List<TaskHazard>> GetTaskHazardsForSync(int topicId, int taskId);

    Task<List<Hazard>> GetHazards();

    /// <summary>
    /// Makes a library hazard from plain text and returns an int. Save(topicId, TaskHazard) then
    /// links a hazard to a task.
    /// </summary>
    Task<int> SaveNewHazard(string hazard);

    Task<int> Save(int topicId, TaskHazard hazard);

    Task<bool> Delete(int topicId, TaskHazard hazard);

    /// <summary>
    /// Takes hazardId as well as taskHazardId. The ForSync form below drops hazardId.
    /// </summary>
    Task<List<TaskHazardControl>> GetTaskHazardControls(int topicId, int taskId, int hazardId, int taskHazardId);
    Task<List<TaskHazardControl>> GetTaskHazardControlsForSync(int topicId, int taskId, int taskHazardId);

    Task<List<Control>> GetControls();

    Task<int> SaveNewControl(string control);

    Task<bool> Save(int topicId, TaskHazardControl control);

    Task<bool> Delete(int topicId, TaskHazardControl control);

    Task<List<BankGroup>> GetBankGroups();

    /// <summary>
    /// Here groupId is a string, though other ids in this contract are ints.
    /// </summary>
    Task<List<Topic>> GetBanks(string searchTerms, string groupId);

    /// <summary>
    /// Takes only the topic id, unlike the item-level Delete overloads that also take the item.
    /// </summary>
    Task<bool> Delete(int topicId);

    Task<bool> Clone(int topicId);

    /// <summary>
    /// These Save functions are appropriate for syncing an online database to an offline database
    /// </summary>
    Task<bool> Save(List<Hazard> hazards);

    Task<bool> Save(List<Control> controls);

    Task<bool> Save(List<PPE> ppe);

    Task<bool> Save(List<Training> trainings);

    Task<bool> Save(List<Chemical> chemicals);

    Task<bool> Save(List<UserGroup> userGroups);

    Task<bool> Save(List<JSAUser> users);

    Task<bool> Save(List<UserGroupCrossReference> crossReferences);

    Task<bool> DeleteAllJSAs();

    Task<bool> Save(int topicId, List<TopicTask> tasks);

    /// <summary>
    /// Keyed like GetTaskHazardsForSync, so its results can be passed straight back with the same
    /// topic and task ids.
    /// </summary>
    Task<bool> Save(int topicId, int taskId, List<TaskHazard> hazards);

    /// <summary>
    /// Needs the task hazard id too, matching GetTaskHazardControlsForSync.
    /// </summary>
    Task<bool> Save(int topicId, int taskId, int taskHazardId, List<TaskHazardControl> controls);

    Task<bool> Save(int topicId, List<TopicTraining> trainings);

    Task<bool> Save(int topicId, List<TopicPPE> ppes);

    Task<bool> Save(int topicId, List<TopicChemical> chemicals);

    Task<bool> Save(int topicId, List<TopicUser> users);

    Task<bool> Save(int topicId, List<Photo> photos);

    Task<byte[]> GetPhotoBytes(string filePath);
    /// <summary>
    /// Swaps a topic's id from oldId to newId.
    /// </summary>
    Task<bool> UpdateTopicId(int oldId, int newId);
}
