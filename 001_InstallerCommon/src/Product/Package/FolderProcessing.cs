/*
 * Builds an in-memory tree of a folder's files and subfolders and looks files up by name.
 * get_children lists one folder's files into children_files and into a shared dictionary keyed by
 * folder path. It also creates a FolderProcessing for each subfolder and, when asked, recurses
 * into them; get_subfolders runs the same scan on subfolders that already exist. File-system
 * errors are swallowed, so a missing or unreadable folder simply yields fewer entries.
 */
using System;
using System.IO;
using System.Collections.Generic;


namespace Product.Package
{


    public class FolderProcessing
    {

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



        public string folder_path;
        public string folder_name;
        public List<ChildFile> children_files;
        public List<FolderProcessing> children_folders;


        public FolderProcessing( string folder_path )
        {
            this.folder_path = folder_path;
            this.folder_name = Path.GetFileName( folder_path );

            this.children_files = new List<ChildFile>();
            this.children_folders = new List<FolderProcessing>();
        }


        /// <summary>
        /// Scans the subfolders found by an earlier get_children call; before any scan,
        /// children_folders is empty and this does nothing.
        /// </summary>
        public void get_subfolders( bool expand_subfolders, Dictionary<string,List<ChildFile>> all_children )
        {
            foreach( FolderProcessing folder in this.children_folders )
                folder.get_children( expand_subfolders, all_children );
        }


        public void get_children(bool expand_subfolders, Dictionary<string, List<ChildFile>> all_children)
        {
            // This Add sits outside the try blocks, so scanning the same folder twice into one
            // dictionary throws ArgumentException; the instance's own lists are only appended to,
            // so a second scan would also duplicate them.
            all_children.Add( this.folder_path, new List<ChildFile>() );

            try
            {
               if( Directory.Exists( this.folder_path ) )
               {
                    // Files are listed in their own try block, so a failure here still lets the
                    // subfolders be scanned below.
                    string[] children_files = Directory.GetFiles( this.folder_path );
                    foreach( string file_path in children_files )
                    {
                        ChildFile file = new ChildFile( this.folder_path, Path.GetFileName( file_path ) );
                        this.children_files.Add( file );
                        all_children[ this.folder_path ].Add( file );
                    }
                }
            }
            catch(Exception) {}

            try
            {
               if( Directory.Exists( this.folder_path ) )
               {
                    string[] children_folder_paths = Directory.GetDirectories( this.folder_path );
                    foreach( string folder_path in children_folder_paths )
                        this.children_folders.Add( new FolderProcessing( Path.Combine( this.folder_path, Path.GetFileName( folder_path ) ) ) );

                    if( expand_subfolders )
                    {
                        foreach( FolderProcessing folder in this.children_folders )
                            folder.get_children( expand_subfolders, all_children );
                    }
                }
            }
            catch( Exception ) {}
        }


        /// <summary>
        /// Depth-first search: this folder's files first, then each subfolder in order. Returns the
        /// first exact, case-sensitive name match, or null.
        /// </summary>
        public ChildFile find_child_file( string file_name )
        {
            foreach( ChildFile file in this.children_files )
            {
                if( file.file_name == file_name )
                    return file;
            }

            foreach( FolderProcessing folder in this.children_folders )
            {
                ChildFile file = folder.find_child_file( file_name );
                if( file != null )
                    return file;
            }

            return null;
        }
    }


}
