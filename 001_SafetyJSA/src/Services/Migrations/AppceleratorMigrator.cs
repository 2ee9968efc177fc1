/*
 * Rebuilds each table of a version 1.5 database so that it gets a declared primary key, then trims
 * the stored photo and signature paths to bare file names. The class only supplies the SQL.
 * MigratorBase.Migrate runs the list in order inside one RunInTransactionAsync call and returns
 * false if any statement throws. Every table goes through the same four steps: rename it to a
 * _temp name, create the new table under the old name, copy the rows back collapsed onto the new
 * key, and drop the _temp copy. Tables holding per-topic rows also get an index on topicId.
 */
#nullable enable

using System;
using System.Collections.Generic;

namespace SafetyJSA.Services.Migrations
{
	/// <summary>
	/// Copying with GROUP BY on the new key turns rows that share a key into one row, and every
	/// other column takes its own MAX, so a merged row may mix values from different source rows.
	/// For example, two topicTasks rows with taskId 7, one with taskName 'Dig' and taskNumber 2 and
	/// one with 'Lift' and 1, become a single row with 'Lift' and 2. MAX skips NULLs and compares
	/// TEXT as text. The menu table keeps all its rows because it has no key to group on, and each
	/// row gets a new rowId from AUTOINCREMENT.
	/// </summary>
	public class AppceleratorMigrator : MigratorBase
	{
		/// <summary>
		/// Matches the "1.5" that FindVersionByCheckingTableStructure writes as CurrentVersion when
		/// a menu table exists but no DbVersion row does, and DbVersion.ParsedVersion turns that
		/// string into an equal Version. Every RENAME below needs its source table to exist, so a
		/// database missing any listed table makes Migrate return false.
		/// </summary>
		public override Version AppliesToVersion => new("1.5");

		/// <summary>
		/// The connection goes to MigratorBase, which keeps it for Migrate, so constructing the
		/// migrator runs no SQL.
		/// </summary>
		public AppceleratorMigrator(SQLite.SQLiteAsyncConnection connection) : base(connection)
		{
		}

		/// <summary>
		/// Order matters: in each block the rename must come before the CREATE because they share a
		/// name, and the copy must come before the drop. The two UPDATEs come last so that they
		/// edit the rebuilt tables. They keep the part after the last slash: for 'a/b/c.jpg', the
		/// inner REPLACE gives 'abc.jpg', RTRIM strips trailing characters found in that set and
		/// stops at the slash, leaving 'a/b/', and removing that text yields 'c.jpg'. A value with
		/// no slash trims to '', and SQLite's REPLACE leaves a string unchanged for an empty
		/// pattern, so bare names survive.
		/// </summary>
		protected override List<string> GetMigrationScripts()
		{
			// Here's the problem: rename tables to drop the primary key, so we can create the new tables with proper primary keys and sort
			// foreign key relationships. Insert data. Entity Framework does 'INSERT INTO x SELECT y FROM x.Backup`, but Sqlite-net
			// doesn't understand that you can insert primary keys as null, so you need the SELECT MAX(x) GROUP BY:

			return
				[
					// Menu (no primary key)
					"ALTER TABLE menu RENAME TO menu_temp",
					"CREATE TABLE menu (rowId INTEGER PRIMARY KEY AUTOINCREMENT, t TEXT, a TEXT, au INTEGER, o INTEGER, oo INTEGER)",
					"INSERT INTO menu (t, a, au, o, oo) SELECT t, a, au, o, oo FROM menu_temp",
					"DROP TABLE menu_temp",

				// Topic Sections - PK (topicId, sectionId)
				"ALTER TABLE topicSections RENAME TO topicSections_temp",
					"CREATE TABLE topicSections (topicId INTEGER, sectionId INTEGER, forcePageBreak TEXT, PRIMARY KEY (topicId, sectionId))",
					"CREATE INDEX topicSectionsTopicIdIdx ON topicSections(topicId)",
					"INSERT INTO topicSections (topicId, sectionId, forcePageBreak) SELECT topicId, sectionId, MAX(forcePageBreak) FROM topicSections_temp GROUP BY topicId, sectionId",
					"DROP TABLE topicSections_temp",

				// Topic Tasks - PK (taskId)
				"ALTER TABLE topicTasks RENAME TO topicTasks_temp",
					"CREATE TABLE topicTasks (topicId INTEGER, taskId INTEGER, taskName TEXT, taskNumber INTEGER, del INTEGER, PRIMARY KEY (taskId))",
					"CREATE INDEX topicTasksTopicIdIdx ON topicTasks(topicId)",
					"INSERT INTO topicTasks (topicId, taskId, taskName, taskNumber, del) SELECT MAX(topicId), taskId, MAX(taskName), MAX(taskNumber), MAX(del) FROM topicTasks_temp GROUP BY taskId",
					"DROP TABLE topicTasks_temp",

				// Topic Task Hazards - PK (taskHazardId)
				"ALTER TABLE topicTaskHazards RENAME TO topicTaskHazards_temp",
					"CREATE TABLE topicTaskHazards (topicId INTEGER, taskId INTEGER, taskHazardId INTEGER, hazardId INTEGER, hazards TEXT, hazardRiskLevel INTEGER, hazardSort INTEGER, hazardNotes TEXT, del INTEGER, PRIMARY KEY (taskHazardId))",
					"CREATE INDEX topicTaskHazardsTopicIdIdx ON topicTaskHazards(topicId)",
					"INSERT INTO topicTaskHazards (topicId, taskId, taskHazardId, hazardId, hazards, hazardRiskLevel, hazardSort, hazardNotes, del) SELECT MAX(topicId), MAX(taskId), taskHazardId, MAX(hazardId), MAX(hazards), MAX(hazardRiskLevel), MAX(hazardSort), MAX(hazardNotes), MAX(del) FROM topicTaskHazards_temp GROUP BY taskHazardId",
					"DROP TABLE topicTaskHazards_temp",

				// Topic Task Controls - PK (taskHazardControlId)
				"ALTER TABLE topicTaskControls RENAME TO topicTaskControls_temp",
					"CREATE TABLE topicTaskControls (topicId INTEGER, taskId INTEGER, taskHazardId INTEGER, taskHazardControlId INTEGER, controlId INTEGER, controls TEXT, controlSort INTEGER, controlNotes TEXT, del INTEGER, PRIMARY KEY (taskHazardControlId))",
					"CREATE INDEX topicTaskControlsTopicIdIdx ON topicTaskControls(topicId)",
					"INSERT INTO topicTaskControls (topicId, taskId, taskHazardId, taskHazardControlId, controlId, controls, controlSort, controlNotes, del) SELECT MAX(topicId), MAX(taskId), MAX(taskHazardId), taskHazardControlId, MAX(controlId), MAX(controls), MAX(controlSort), MAX(controlNotes), MAX(del) FROM topicTaskControls_temp GROUP BY taskHazardControlId",
					"DROP TABLE topicTaskControls_temp",

				// Topic Training - PK (topicReqTrainingId)
				"ALTER TABLE topicTraining RENAME TO topicTraining_temp",
					"CREATE TABLE topicTraining (topicId INTEGER, topicReqTrainingId INTEGER, reqTrainingId INTEGER, desc TEXT, notes TEXT, sort INTEGER, del INTEGER, PRIMARY KEY (topicReqTrainingId))",
					"CREATE INDEX topicTrainingTopicIdIdx ON topicTraining(topicId)",
					"INSERT INTO topicTraining (topicId, reqTrainingId, topicReqTrainingId, desc, notes, sort, del) SELECT MAX(topicId), MAX(reqTrainingId), topicReqTrainingId, MAX(desc), MAX(notes), MAX(sort), MAX(del) FROM topicTraining_temp GROUP BY topicReqTrainingId",
					"DROP TABLE topicTraining_temp",

				// Topic PPE - PK (topicReqPPEId)
				"ALTER TABLE topicPPE RENAME TO topicPPE_temp",
					"CREATE TABLE topicPPE (topicId INTEGER, topicReqPPEId INTEGER, reqPPEId INTEGER, desc TEXT, notes TEXT, sort INTEGER, del INTEGER, PRIMARY KEY (topicReqPPEId))",
					"CREATE INDEX topicPPETopicIdIdx ON topicPPE(topicId)",
					"INSERT INTO topicPPE (topicId, reqPPEId, topicReqPPEId, desc, notes, sort, del) SELECT MAX(topicId), MAX(reqPPEId), topicReqPPEId, MAX(desc), MAX(notes), MAX(sort), MAX(del) FROM topicPPE_temp GROUP BY topicReqPPEId",
					"DROP TABLE topicPPE_temp",

				// Topic Chemical - PK (topicChemicalId)
				"ALTER TABLE topicChemical RENAME TO topicChemical_temp",
					"CREATE TABLE topicChemical (topicId INTEGER, topicChemicalId INTEGER, chemicalId INTEGER, name TEXT, hazard TEXT, del INTEGER, PRIMARY KEY (topicChemicalId))",
					"CREATE INDEX topicChemicalTopicIdIdx ON topicChemical(topicId)",
					"INSERT INTO topicChemical (topicId, topicChemicalId, chemicalId, name, hazard, del) SELECT MAX(topicId), topicChemicalId, MAX(chemicalId), MAX(name), MAX(hazard), MAX(del) FROM topicChemical_temp GROUP BY topicChemicalId",
					"DROP TABLE topicChemical_temp",

				// Topic Photos - PK (pictureId)
				"ALTER TABLE topicPhotos RENAME TO topicPhotos_temp",
					"CREATE TABLE topicPhotos (topicId INTEGER, pictureId INTEGER, taskId INTEGER, file TEXT, desc TEXT, modified INTEGER, del INTEGER, PRIMARY KEY (pictureId))",
					"CREATE INDEX topicPhotosTopicIdIdx ON topicPhotos(topicId)",
					"INSERT INTO topicPhotos (topicId, pictureId, taskId, file, desc, modified, del) SELECT MAX(topicId), pictureId, MAX(taskId), MAX(file), MAX(desc), MAX(modified), MAX(del) FROM topicPhotos_temp GROUP BY pictureId",
					"DROP TABLE topicPhotos_temp",

				// Topic Users - PK (topicId, u)
				"ALTER TABLE topicUsers RENAME TO topicUsers_temp",
					"CREATE TABLE topicUsers (topicId INTEGER, u INTEGER, del INTEGER, s TEXT, modified INTEGER, PRIMARY KEY (topicId, u))",
					"CREATE INDEX topicUsersTopicIdIdx ON topicUsers(topicId)",
					"INSERT INTO topicUsers (topicId, u, del, s, modified) SELECT topicId, u, MAX(del), MAX(s), MAX(modified) FROM topicUsers_temp GROUP BY topicId, u",
					"DROP TABLE topicUsers_temp",

				// Hazards - PK (hazardId)
				"ALTER TABLE hazards RENAME TO hazards_temp",
					"CREATE TABLE hazards (hazardId INTEGER, name TEXT, desc TEXT, PRIMARY KEY (hazardId))",
					"INSERT INTO hazards (hazardId, name, desc) SELECT hazardId, MAX(name), MAX(desc) FROM hazards_temp GROUP BY hazardId",
					"DROP TABLE hazards_temp",

				// Controls - PK (controlId)
				"ALTER TABLE controls RENAME TO controls_temp",
					"CREATE TABLE controls (controlId INTEGER, name TEXT, PRIMARY KEY (controlId))",
					"INSERT INTO controls (controlId, name) SELECT controlId, MAX(name) FROM controls_temp GROUP BY controlId",
					"DROP TABLE controls_temp",

				// PPE - PK (reqPPEId)
				"ALTER TABLE perProEquip RENAME TO perProEquip_temp",
					"CREATE TABLE perProEquip (reqPPEId INTEGER, desc TEXT, sort INTEGER, PRIMARY KEY (reqPPEId))",
					"INSERT INTO perProEquip (reqPPEId, desc, sort) SELECT reqPPEId, MAX(desc), MAX(sort) FROM perProEquip_temp GROUP BY reqPPEId",
					"DROP TABLE perProEquip_temp",

				// Training - PK (reqTrainingId)
				"ALTER TABLE training RENAME TO training_temp",
					"CREATE TABLE training (reqTrainingId INTEGER, desc TEXT, sort INTEGER, PRIMARY KEY (reqTrainingId))",
					"INSERT INTO training (reqTrainingId, desc, sort) SELECT reqTrainingId, MAX(desc), MAX(sort) FROM training_temp GROUP BY reqTrainingId",
					"DROP TABLE training_temp",

				// Chemical - PK (chemicalId)
				"ALTER TABLE chemical RENAME TO chemical_temp",
					"CREATE TABLE chemical (chemicalId INTEGER, name TEXT, hazard TEXT, PRIMARY KEY (chemicalId))",
					"INSERT INTO chemical (chemicalId, name, hazard) SELECT chemicalId, MAX(name), MAX(hazard) FROM chemical_temp GROUP BY chemicalId",
					"DROP TABLE chemical_temp",

				// Groups - PK (g)
				"ALTER TABLE groups RENAME TO groups_temp",
					"CREATE TABLE groups (g INTEGER, gn TEXT, PRIMARY KEY (g))",
					"INSERT INTO groups (g, gn) SELECT g, MAX(gn) FROM groups_temp GROUP BY g",
					"DROP TABLE groups_temp",

				// Users - PK (u)
				"ALTER TABLE users RENAME TO users_temp",
					"CREATE TABLE users (u INTEGER, f TEXT, l TEXT, PRIMARY KEY (u))",
					"INSERT INTO users (u, f, l) SELECT u, MAX(f), MAX(l) FROM users_temp GROUP BY u",
					"DROP TABLE users_temp",

				// UserGroupXRef - PK (u, g)
				"ALTER TABLE userGroupXRef RENAME TO userGroupXRef_temp",
					"CREATE TABLE userGroupXRef (u INTEGER, g INTEGER, PRIMARY KEY (u, g))",
					"INSERT INTO userGroupXRef (u, g) SELECT u, CAST(g AS INTEGER) FROM userGroupXRef_temp GROUP BY u, g",
					"DROP TABLE userGroupXRef_temp",

					// Change base images for signature and photos: strip the directory part so only the file name remains.
					"UPDATE topicPhotos SET [file]=REPLACE([file], RTRIM([file], REPLACE([file], '/', '')), '')",
					"UPDATE topicUsers SET [s]=REPLACE([s], RTRIM([s], REPLACE([s], '/', '')), '')"
				];
		}
	}
}
