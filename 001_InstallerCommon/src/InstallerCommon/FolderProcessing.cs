/*
 * Builds an in-memory tree of a folder's files and subfolders from disk. At the same time it fills
 * a caller-owned dictionary that maps each visited folder path to its files. get_children reads
 * one node and recurses when asked; get_subfolders expands children listed by an earlier
 * non-recursive call; find_child_file then searches the loaded tree. Errors from reading a folder
 * are swallowed, so an unreadable folder simply appears empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Serilog;
using SharpRaven;
using SharpRaven.Data;
using System.ServiceProcess;

namespace InstallerCommon
{
    public class FolderProcessing
    {
        public string folder_path;
        public string folder_name;
        public List<ChildFile> children_files;
        public List<FolderProcessing> children_folders;

        public class ChildFile
        {
            public string file_path;
            public string file_name;
            public FileInfo file_info;
            public string md5;

            public ChildFile(string parent_path, string name)
            {
                file_path = Path.Combine(parent_path, name);
                file_name = name;
                file_info = new FileInfo(file_path);
            }
        }

        public FolderProcessing(string folder_path)
        {
            this.folder_path = folder_path;
            folder_name = Path.GetFileName(folder_path);
            children_files = new List<ChildFile>();
            children_folders = new List<FolderProcessing>();
        }

        /// <summary>
        /// The child folders' paths must not already be in all_children, since get_children adds
        /// each one with Dictionary.Add. Call this after a non-recursive get_children, not after a
        /// recursive one.
        /// </summary>
        public void get_subfolders(bool expand_subfolders, Dictionary<string, List<FolderProcessing.ChildFile>> all_children)
        {
            foreach (FolderProcessing childFolder in children_folders)
                childFolder.get_children(expand_subfolders, all_children);
        }

        public void get_children(bool expand_subfolders, Dictionary<string, List<FolderProcessing.ChildFile>> all_children)
        {
            // Outside the try blocks, so a path already present throws ArgumentException to the
            // caller. The lists on this node are appended to, never cleared, on each call.
            all_children.Add(folder_path, new List<ChildFile>());

            try
            {
                if (Directory.Exists(folder_path))
                {
                    string[] cFiles = Directory.GetFiles(folder_path);
                    foreach (string file in cFiles)
                    {
                        ChildFile added_file = new ChildFile(folder_path, Path.GetFileName(file));
                        children_files.Add(added_file);
                        all_children[folder_path].Add(added_file);
                    }
                }
            }
            catch (Exception) { }

            // A separate try lets subfolders still be listed when listing files failed, and the
            // reverse.
            try
            {
                if (Directory.Exists(folder_path))
                {
                    string[] cFolders = Directory.GetDirectories(folder_path);
                    foreach (string subfolder in cFolders)
                        children_folders.Add(new FolderProcessing(Path.Combine(folder_path, Path.GetFileName(subfolder))));

                    // With false, the children are listed but not read, and get_subfolders can
                    // expand them one level later.
                    if (expand_subfolders)
                    {
                        // Process all subfolders
                        foreach (FolderProcessing childFolder in children_folders)
                            childFolder.get_children(expand_subfolders, all_children);
                    }
                }
            }
            catch (Exception) { }
        }

        // To process long path names
        public void get_children_long_path(bool expand_subfolders, Dictionary<string, List<FolderProcessing.ChildFile>> all_children)
        {
            // Same contract as get_children, but the disk is accessed through the path returned by
            // Utils.GetLongPath, while the dictionary key and tree paths stay in folder_path form.
            all_children.Add(folder_path, new List<ChildFile>());

            try
            {
                int lr;
                string longPath = Utils.GetLongPath(folder_path, out lr);
                if (Directory.Exists(longPath))
                {
                    string[] cFiles = Directory.GetFiles(longPath);
                    foreach (string file in cFiles)
                    {
                        // folder_path, not longPath, is the parent here, so file_path keeps the
                        // caller's form.
                        ChildFile added_file = new ChildFile(folder_path, Path.GetFileName(file));
                        children_files.Add(added_file);
                        all_children[folder_path].Add(added_file);
                    }
                }
            }
            catch (Exception) { }

            try
            {
                int lr;
                string longPath = Utils.GetLongPath(folder_path, out lr);

                if (Directory.Exists(longPath))
                {
                    string[] cFolders = Directory.GetDirectories(longPath);
                    foreach (string subfolder in cFolders)
                        children_folders.Add(new FolderProcessing(Path.Combine(folder_path, Path.GetFileName(subfolder))));

                    if (expand_subfolders)
                    {
                        // Process all subfolders
                        foreach (FolderProcessing childFolder in children_folders)
                            childFolder.get_children(expand_subfolders, all_children);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Depth-first search by exact, case-sensitive name: this folder's files first, then each
        /// child folder in list order. Returns the first match or null, and sees only what earlier
        /// calls loaded.
        /// </summary>
        public ChildFile find_child_file(string file_name)
        {
            foreach (ChildFile cf in children_files)
            {
                if (cf.file_name == file_name)
                    return cf;
            }

            foreach (FolderProcessing folder in children_folders)
            {
                ChildFile result = folder.find_child_file(file_name);
                if (result != null)
                    return result;
            }

            return null;
        }
    }
}
