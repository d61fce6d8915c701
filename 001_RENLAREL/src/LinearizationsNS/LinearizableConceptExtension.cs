using System;
using System.Collections.Generic;
using System.Linq;
using RENLAREL.Base;
using RENLAREL.ICD11;

namespace RENLAREL.LinearizationsNS
{
  public static class LinearizableConceptExtension // Extension methods related to ILinearizableConcept
  {
    #region LinearizationSpecificPropertyValue related
    /// <summary>
    /// 
    ///     Returns the most specific LinearizationSpecificPropertyValue
    ///     
    /// </summary>
    public static IPropertyValue? GetLinearizationSpecificPropertyValue(this ILinearizableConcept concept,
                                                                     string linerizationId, string propertyId)
    {
      string lsId = PropertyExtension.GetLinearizationSpecificPropertyId(linerizationId, propertyId);

      return concept.GetPropertyValue(lsId);
    }

    /// <summary>
    /// 
    ///     Returns the most specific GetLinearizationSpecificPropertyValue by specifying the language explicitly
    ///     
    /// </summary>
    public static IPropertyValue? GetLinearizationSpecificPropertyValue(this ILinearizableConcept concept, string linerizationId,
                                                                      string propertyId, Language lang)
    {
      string lsId = PropertyExtension.GetLinearizationSpecificPropertyId(linerizationId, propertyId);

      return concept.GetPropertyValue(lsId, lang);
    }
    #endregion

    #region IsIncludedInLinearization
    /// <summary>
    /// 
    ///     Checks the precense of the concept in a linearization
    ///  
    /// </summary>
    public static bool IsIncludedInLinearization(this ILinearizableConcept concept, string linearizationName)
    {
      ILinearizationSpec? ls = concept.GetLinearizationSpec(linearizationName);

      // A concept with no spec for the linearization counts as excluded.
      if (ls == null) return false;

      return ls.IsIntheLinearization;
    }

    /// <summary>
    /// 
    ///     Returns the linearization specification(lz) of the entity in the linearization
    ///     with linearizationName ID
    ///  
    /// </summary>
    public static ILinearizationSpec? GetLinearizationSpec(this ILinearizableConcept concept, string linearizationName)
    {
      // Only the first spec with a matching id is used.
      return concept.LinearizationSpecs.Where(s => s.LinearizationID == linearizationName).FirstOrDefault();
    }
    #endregion    

    #region AddToLinearization
    /// <summary>
    /// 
    ///     Add a concept into a linearization (Previous version) 
    /// 
    /// </summary>
    public static void AddToLinearization(this ILinearizableConcept concept,
                                          ILinearization lin,
                                          ILinearizableConcept parent,
                                          bool isGrouping,
                                          bool isIntheLinearization,
                                          bool isAuxiliaryChild)
    {
      Checks4AddToLinearization(concept, lin);
      // Parent check Part 1/2
      if (!concept.AncestorsDistinct().Contains(parent)) throw new LinearizationParentException();

      concept.AddLinearizationSpec(lin.LinearizationID,
                                   parent.ConceptID,//->this prevents to use certain intermediate parents but is more natural with respect to the ontology tree structure
                                   parent.ConceptID,
                                   isGrouping,
                                   isIntheLinearization,
                                   isAuxiliaryChild);
    }

    /// <summary>
    /// 
    ///     Add a concept into a linearization (Next version)
    /// 
    /// </summary>
    public static void AddToLinearizationNew(this ILinearizableConcept concept, 
                                             ILinearization lin, 
                                             ILinearizableConcept linearizationPathParent,
                                             ILinearizableConcept linParent,
                                             bool isGrouping,
                                             bool isIntheLinearization,
                                             bool isAuxiliaryChild)
    {
      Checks4AddToLinearization(concept, lin);
      //Parent check Part 2/2
      if (!concept.Parents.Contains(linearizationPathParent)) throw new LinearizationParentException();

      concept.AddLinearizationSpec(lin.LinearizationID, 
                                   linearizationPathParent.ConceptID, 
                                   linParent.ConceptID,
                                   isGrouping, 
                                   isIntheLinearization, 
                                   isAuxiliaryChild);
    }

    /// <summary>
    /// 
    ///     Add this concept as a root concept into a linearization
    /// 
    /// </summary>
    public static void AddAsLinearizationRoot(this ILinearizableConcept concept,
                                              ILinearization lin,
                                              bool isIntheLinearization)
    {
      Checks4AddToLinearization(concept, lin);

      // Roots get no parents and are always marked as groupings and never as auxiliary children.
      concept.AddLinearizationSpec(lin.LinearizationID, null, null, true, isIntheLinearization, false);
    }

    /// <summary>
    /// 
    /// Checks common to AddToLinearization and AddToLinearizationNew methods
    /// 
    /// </summary>
    private static void Checks4AddToLinearization(ILinearizableConcept concept, ILinearization lin)
    {
      if (concept.TheOntology is not ILinearizableOntology ont) throw new RENLARELException("TheOntology of ILinearizableConcept should be ILinearizableOntology");

      // The linearization must already be registered with the concept's ontology before concepts
      // are added to it.
      if (!ont.Linearizations.Contains(lin)) throw new RENLARELException("The Linearization should be included in the 'Linearizations' of the TheOntology in order to be able to add the concept");

      // A concept can hold at most one spec per linearization; adding it a second time throws.
      if (concept.GetLinearizationSpec(lin.LinearizationID) != null) throw new RENLARELException("The concept is already included in this linearization");
    }
    #endregion

    #region FirstLevelLinearizationAncestor Methods

    /// <summary>
    /// 
    ///     Get first level linearization ancestors for that concept for this linearization. This is the initial implementation
    ///     which is not good enough for ICD-11 case. 
    ///     More definitions and documentation about the first linearization ancestor stuff use GetFirstLevelLinearizationAncestor
    /// </summary>
    public static IEnumerable<ILinearizableConcept> GetFirstLevelLinearizationAncestors(this ILinearizableConcept con, string linearizationId)
    {
      List<ILinearizableConcept> ancs = new(); //result

      //In the linearization ancestors in all paths
      foreach (ILinearizableConcept a in con.AncestorsDistinct())
      {
        // SingleOrDefault throws if an ancestor carries two specs for the same linearization,
        // unlike GetLinearizationSpec, which takes the first.
        ILinearizationSpec? spec = a.LinearizationSpecs.Where(ls => ls.LinearizationID == linearizationId).SingleOrDefault();

        //Ignore invalid specifications and those not belong to this linearization
        if (spec == null || !spec.IsIntheLinearization) continue;

        //Add this ancestor to the list
        ancs.Add(a);
      }

      //All found linearization ancestors
      List<ILinearizableConcept> res = new(ancs);
      List<ILinearizableConcept> toBeRemoved = new();

      // Each pair is compared once, in both directions, so the ancestor of the two is removed
      // whichever order AncestorsDistinct yields them in.
      for (int i = 0; i < ancs.Count(); i++)
      {
        if (toBeRemoved.Contains(ancs[i])) continue;

          //Find existing relation ships
          for (int j = i + 1; j < ancs.Count(); j++)
          {
            if (toBeRemoved.Contains(ancs[j])) continue;
            
            // Drops the ancestor of the two, so only the nearest in-linearization ancestors
            // survive; the res.Contains guard is redundant here since res only loses items
            // through toBeRemoved at the end.
            if (ancs[i].AncestorsDistinct().Contains(ancs[j]) && res.Contains(ancs[j]))
            {
              toBeRemoved.Add(ancs[j]);
            }
            else if (ancs[j].AncestorsDistinct().Contains(ancs[i]))
            {
              toBeRemoved.Add(ancs[i]);
            }
          }
      }
      
      // Except also removes duplicates, so an ancestor reached through two paths is returned once.
      return res.Except(toBeRemoved);
    }

    /// <summary>
    /// 
    ///     GetFirstLevelLinearizationAncestor
    ///     
    ///     Can be a linearzation with regular parethood hierarchy or a linearization with non codable interm,ediaries
    ///     Relationships with ancestor hierarchy and first level linearization linearization hierarchy can be deduced by the following table:
    ///         1. con.Parents.Count() == 0 && a_l == null      --> return null
    ///         2. con.Parents.Count() == 1 && a_l == null      --> return con.Parents.Only(), con.Parents.Only()
    ///         3. l_p != null && a_l == null                   --> return l_p, l_p
    ///         4. l_p == null && a_l == null                   --> para_p = con.Parents.Only(), --> return para_p, para_p
    ///         5. l_p == a_l                                   --> a_l.FirstLLAncestor()
    ///         6. a_l.IsDescendant(l_p)                        --> return l_p, a_l
    ///                
    ///     where: para_p: Parents parent, 1:1
    ///            l_p   : linearization parent
    ///            a_l   : linearization ancestor
    ///     
    ///     Return Item1: FirstLevelLinearizationAncestor
    ///            Item2: LinearizationAncestorOnFirstLevelLinHierarchy 
    /// </summary>
    public static Tuple<ILinearizableConcept,ILinearizableConcept>? GetFirstLevelLinearizationAncestor(this ILinearizableConcept con, string linearizationId)
    {
      ILinearizableOntology ots = (ILinearizableOntology)con.TheOntology;
      ILinearization baseLin = ots.GetLinearization(linearizationId);

      //para_p = con.Parents.Only()
      ILinearizationSpec? spec = con.GetLinearizationSpec(linearizationId);

      //con.Parents.Count() == 0 && a_l == null (Case 1)
      ILinearizableConcept lflLAncestor;
      // Without a spec, or with a spec but no linearization parent, a single foundation parent is
      // climbed; zero or several parents give null.
      if (spec == null)
      {
        //Roots of the base linearization without codable intermediaries
        //so there is no first level linearization ancestors
        if (con.Parents.Count() == 1)
          lflLAncestor = (ILinearizableConcept)con.Parents.First();
        else
          return null;
      }
      else
      {
        string? lpID = spec.LinearizationParentID;

        //(Case 1)
        if (lpID == null)
        {
          if (con.Parents.Count() == 1)
            lflLAncestor = (ILinearizableConcept)con.Parents.First();
          else
            return null;
        }
        else
        {
          //(Cases 3,4,5)
          //l_p
          IConcept? sl_p = baseLin.GetConcept(lpID);
          // Looked up in the whole ontology, not in the linearization, so it can hold a parent the
          // linearization itself does not list.
          lflLAncestor = (ILinearizableConcept)ots.GetConcept(lpID);

          //(Case 3)
          if (sl_p != null)
          {
            // Case 3: the linearization parent exists in the base linearization, so it is both
            // tuple items.
            if (lflLAncestor == null) return null;
            return new(lflLAncestor,lflLAncestor);
          }
        }
      }

      // Cases 4 and 5: the linearization parent is not in the base linearization, so the search
      // climbs from it and pairs it with the ancestor found higher up.
      var recres = lflLAncestor.GetFirstLevelLinearizationAncestor(linearizationId); //Recursive   

      // A null at any level of the recursion makes the whole result null.
      if (recres==null || recres.Item2==null) return null;

      return new(lflLAncestor,recres.Item2);
    }

    /// <summary>
    /// 
    ///     All the first level linearization descendants when traversing the foundation hierarchy
    ///     
    /// </summary>
    public static IEnumerable<ILinearizableConcept> FirstLevelFoundationDescendantsInTheLinearization(this ILinearizableConcept con,
                                                                                                      string linearizationId,
                                                                                                      IEnumerable<string>? ignoredInTreeTraversal = null)
    {
      foreach (ILinearizableConcept ch in con.Children)
      {
        //Ignore directives
        if (ignoredInTreeTraversal != null && ignoredInTreeTraversal.Contains(ch.ConceptID))
          continue;

        if (ch.IsIncludedInLinearization(linearizationId))
        {
          // Descent stops at the first included concept on each branch, so nested included
          // concepts are not returned.
          yield return ch;
          continue;
        }

        foreach (ILinearizableConcept cl in ch.FirstLevelFoundationDescendantsInTheLinearization(linearizationId, ignoredInTreeTraversal))
        {
          yield return cl;
        }
      }
    }
    #endregion   

    #region Linearization Parent, Chapter methods 

    /// <summary>
    /// 
    ///     Gets the parent entity in the given linearization
    ///     This method may have wrong results if a concept has more than one linearization parents for the 
    ///     given linearization (ICD-11 Dec revision cycle and Aug release)
    /// 
    /// </summary>
    public static ILinearizationConcept? LinParent(this ILinearizableConcept con, string linName)
    {
      ILinearizableOntology ots = (ILinearizableOntology)con.TheOntology;
      ILinearization? lin = ots.GetLinearization(linName);
      
      // An unknown linearization name throws instead of returning null.
      if (lin == null) throw new ArgumentException("There is no linearization named as:" + linName); 

      //Root concept of the entire ontology
      if (con.IsRootConcept)
        return null;

      ILinearizationSpec? lSpec = con.GetLinearizationSpec(linName);
      
      if (lSpec == null)
        return null;

      string? lID = lSpec.LinearizationParentID;

      if (lID == null)
        return null;

      // The parent is looked up in the linearization, so a parent id that the linearization does
      // not hold gives null.
      return (ILinearizationConcept?)lin.GetConcept(lID);
    }

    /// <summary>
    /// 
    ///     In case of no liearization specific parents defined, the second parameter determines the
    ///     which parent is selected.
    ///     
    ///     In addition to that these can not be reliable if the concept has more than one linearization 
    ///     parents for a given linearizations (Ambiguity in ICD-11 Dec rev. and Aug release).
    ///     
    ///     Pseudo root entities return null of course
    /// 
    /// </summary>
    public static ILinearizableConcept? PseudoLinearizationParent(this ILinearizableConcept con, string linearizationId,
                                                         PseudoLinearizationTypeEnum plpType = PseudoLinearizationTypeEnum.BasedOnDeclaredLinearizationParents)
    {
      if (plpType == PseudoLinearizationTypeEnum.BasedOnDeclaredLinearizationParents) 
      {
        return PseudoLinearizationParentBasedOnDeclaredLinParent(con, linearizationId);
      }

      return ParentInTheLinearizationPath(con, linearizationId);
    }

    /// <summary>
    /// 
    ///     Parent may not be along the path accplicable if plpType==PseudoLinearizationTypeEnum.BasedOnDeclaredLinearizationParents
    ///     
    /// </summary>
    private static ILinearizableConcept? PseudoLinearizationParentBasedOnDeclaredLinParent(ILinearizableConcept con, string linearizationId)
    {
       ILinearizationSpec? ls = con.GetLinearizationSpec(linearizationId);
       
       if (ls == null) return null; //Not inclusive in the linearization

       string? plpId = ls.DeclaredLinearizationParentID;
       
       if (plpId == null) 
       {
         // A missing declared parent is only allowed for pseudo roots; anywhere else it is treated
         // as broken data.
         if (con.IsAPseudoLinearizationRootEntity(linearizationId)) return null;

         throw new RENLARELException("Entity does not have a linearization parent defined in the linearization:" + linearizationId);
       }

       IConcept? plp = con.TheOntology.GetConcept(plpId);
       
       if (plp == null) throw new RENLARELException("Linearization parent entity does not exist");
       
       return (ILinearizableConcept)plp;
    }

    /// <summary>
    /// 
    ///     Using chapter terminiology loosely to mean first level descendantsits of a root concept of a linearization hierarchy
    ///     
    /// </summary>
    public static ILinearizableConcept? PseudoLinearizationChapter(this ILinearizableConcept con, string linearizationId,
                                                                    PseudoLinearizationTypeEnum plpType = PseudoLinearizationTypeEnum.BasedOnDeclaredLinearizationParents)
    {
      //Root
      if (!con.Parents.Any())
        return con;

      ILinearizableConcept? plp = con.PseudoLinearizationParent(linearizationId, plpType);

      if (plp == null)
      {
        // Roots are checked with includeNonLinRoot false, so only roots the linearization declares
        // count as their own chapter.
        if (((ILinearizableOntology)con.TheOntology).PseudoLinearizationRootConcepts(linearizationId,false).Contains(con)) return con;

        return null;
      }

      // Stops at a concept with no foundation parents, so a top-level ontology concept can itself
      // be returned as a chapter.
      if (!plp.Parents.Any())
        return plp;

      return plp.PseudoLinearizationChapter(linearizationId, plpType);
    }

    /// <summary>
    /// 
    ///     Alternatively using recursivity but no declared parent based hierarchy making sense in ICD-11
    /// 
    /// </summary>
    public static ILinearizableConcept? ParentInTheLinearizationPath(this ILinearizableConcept con, string linearizationId)
    {
      if (con.IsAPseudoLinearizationRootEntity(linearizationId)) return null;

      //Declared parent based parent
      ILinearizableConcept? pplp = PseudoLinearizationParentBasedOnDeclaredLinParent(con, linearizationId);

      if (pplp == null) return null;

      // When the declared parent is a direct foundation parent, it is looked up a second time and
      // returned.
      if (con.Parents.Contains(pplp))
      {
        return PseudoLinearizationParentBasedOnDeclaredLinParent(con, linearizationId);
      }

      //May have more than one linearization parent, in that case with the same linearization id is useless
      //This step is for speed up
      foreach (ILinearizableConcept pr in con.Parents)
      {
        // The linearization parent does not depend on pr, so this check gives the same answer on
        // every pass.
        ILinearizationConcept? l = con.LinParent(linearizationId);

        if (l != null && l.ConceptID == pr.ConceptID) return pr;
      }

      //Find the connection
      foreach (ILinearizableConcept pr in con.Parents)
      {
        // Picks the first foundation parent whose foundation-based ancestor chain reaches the
        // declared parent; this calls into the foundation-based path, so it does not recurse with
        // the declared type.
        if (pr.PseudoLinearizationAncestors(linearizationId,PseudoLinearizationTypeEnum.BasedOnFoundationParents).Contains(pplp))
        {
          return pr;
        }
      }

      //If reaced here, probably linearization inclusion is based on only one of the hierarchies but for those multiple parent are set
      return (ILinearizableConcept)con.Parents.First();
    }

    /// <summary>
    /// 
    ///     Ancestors according this linearizations hierarchy
    ///     
    /// </summary>
    public static IEnumerable<ILinearizableConcept> PseudoLinearizationAncestors(this ILinearizableConcept concept, string linearizationId,
                                                                                 PseudoLinearizationTypeEnum plpType)
    {
      ILinearizableConcept? plp = concept.PseudoLinearizationParent(linearizationId, plpType);

      if(plp==null) yield break;

      yield return plp;

      foreach (ILinearizableConcept cc in plp.PseudoLinearizationAncestors(linearizationId, plpType))
      {
        yield return cc;
      }
    }

    /// <summary>
    /// 
    ///     Double value btw 1.0 and 0.0, this is required for browser abstraction
    ///     This value is very load efficient to traverse the subtree of this concept
    ///     This value is assigned considering individual sibling spans by respecting the given ordering
    /// 
    ///     Starts with 0.0 and ends before 1.0 but never one
    /// 
    /// </summary>
    public static double PseudoLinearizationBreadthValue(this ILinearizableConcept con, string linName,
                                                        Dictionary<ILinearizableConcept, IEnumerable<ILinearizableConcept>>? cache=null)
    {
      BreadthInfo bi = con.PseudoLinearizationBreadthInfo(linName, cache);
      // Returns the midpoint of the concept's slice. Example: with 4 roots, rank 2 gives start 0.5
      // and span 0.25, so the value is 0.625; it never reaches 1.0.
      return bi.BreadthStart + (bi.BreadthSpan/2);
    }

    private static BreadthInfo PseudoLinearizationBreadthInfo(this ILinearizableConcept con, string linName,
                                                                Dictionary<ILinearizableConcept, IEnumerable<ILinearizableConcept>>? cache)
    {
      // Rank and parent here are always foundation-parent based, whatever ordering callers use
      // elsewhere.
      int r = con.PseudoLinearizationRank(linName, PseudoLinearizationTypeEnum.BasedOnFoundationParents,cache);

      ILinearizableConcept? lp = con.PseudoLinearizationParent(linName, PseudoLinearizationTypeEnum.BasedOnFoundationParents);

      //Root
      if (lp == null)
      {
        // Root slices split 1.0 evenly; an empty root list would divide by zero and give an
        // infinite span.
        double s = 1.0 / ((ILinearizableOntology)con.TheOntology).PseudoLinearizationRootConcepts(linName).Count();
        return new BreadthInfo { BreadthSpan = s, BreadthStart = s * r };
      }

      //Recursive call
      BreadthInfo pBri = lp.PseudoLinearizationBreadthInfo(linName, cache);

      //Parent span
      double span = pBri.BreadthSpan / con.PseudoLinearizationSiblings(linName, PseudoLinearizationTypeEnum.BasedOnFoundationParents,cache).Count();

      //Offeset ... note  p_succ is not needed
      double start = pBri.BreadthStart + (r * span);

      return new BreadthInfo { BreadthStart = start, BreadthSpan = span };
    }

    /// <summary>
    /// 
    ///     Default/Initial ranking (Based on ICD-11 foundation order)
    ///     
    /// </summary>
    public static int PseudoLinearizationRank(this ILinearizableConcept con, string linearizationId, PseudoLinearizationTypeEnum plpType,
                                              Dictionary<ILinearizableConcept, IEnumerable<ILinearizableConcept>>? cache)
    {
      IEnumerable<ILinearizableConcept> sb = con.PseudoLinearizationSiblings(linearizationId, plpType,cache);

      int r = 0;

      bool found = false;

      foreach (ILinearizableConcept s in sb)
      {
        if (con.ConceptID == s.ConceptID)
        {
          found = true;
          break;
        }

        r += 1;
      }

      if (found) return r;

      // The rank is the position among the siblings by ConceptID; if the concept is not among its
      // own siblings the hierarchy is inconsistent, so it throws rather than returning a bogus
      // rank.
      throw new RENLARELException("Unexpected result. Self is not included in the list of siblings:" + con.ConceptID);
    }

    public static string PseudoLinearizationGlobalSortingLabel(this ILinearizableConcept con, string linearizationId,
                                                               PseudoLinearizationTypeEnum plpType,
                                                               Dictionary<ILinearizableConcept, IEnumerable<ILinearizableConcept>>? cache=null)
    {
      string res = ""; 

      // Ancestors are yielded nearest first, so they are reversed to build the label from the root
      // down.
      foreach (ILinearizableConcept a in con.PseudoLinearizationAncestors(linearizationId, plpType).Reverse())
      {
        // Each level is formatted with two digits, e.g. "01.03.12", so string sorting matches tree
        // order only while ranks stay below 100.
        res += a.PseudoLinearizationRank(linearizationId,plpType,cache).ToString("00") + ".";
      }

      res += con.PseudoLinearizationRank(linearizationId, plpType,cache).ToString("00");

      return res;
    }

    /// <summary>
    /// 
    ///     Siblings based on linearization ordering
    ///     This is required for factoring for breadthPos of browser abstraction 
    /// 
    /// </summary>
    private static IEnumerable<ILinearizableConcept> PseudoLinearizationSiblings(this ILinearizableConcept con, string linearizationId, PseudoLinearizationTypeEnum plpType,
                                                                                 Dictionary<ILinearizableConcept, IEnumerable<ILinearizableConcept>>? cache)
    {
      IEnumerable<ILinearizableConcept> sbls;

      // Concepts without a pseudo parent rank among the root concepts; the parent is computed
      // twice here.
      if (con.PseudoLinearizationParent(linearizationId, plpType) == null)
        sbls = ((ILinearizableOntology)con.TheOntology).PseudoLinearizationRootConcepts(linearizationId);
      else
        sbls = con.PseudoLinearizationParent(linearizationId, plpType)!.PseudoLinearizationChildren(linearizationId, plpType,cache);

      return sbls;
    }

    /// <summary>
    /// 
    ///     Get the most representative type of the concept for the given linearization
    ///     This part may include some pitfalls but is woth factoring
    ///     
    ///     Implemented just on top of Projections/Residual and PseudoLinChildren level
    ///     The only pitfall remaining is about auxiliaries
    ///     
    /// </summary>
    public static ILinearizationConcept? GetLinearizationProjectionEntity(this ILinearizableConcept con, string linearizationId)
    {
      ILinearizableOntology ots = (ILinearizableOntology)con.TheOntology;
      ILinearization? lin = ots.GetLinearization(linearizationId);

      if (lin == null) throw new ArgumentException("There is no linearization named as: " + linearizationId);

      return con.GetLinearizationProjectionEntity(lin);
    }

    /// <summary>
    /// 
    ///     Get the most representative type of the concept for the given linearization
    ///     This part may include some pitfalls but is worth factoring
    ///     
    ///     Implemented just on top of Projections/Residual and PseudoLinChildren level
    ///     The only pitfall remaining is about auxiliaries
    ///     
    /// </summary>
    public static ILinearizationConcept? GetLinearizationProjectionEntity(this ILinearizableConcept con, ILinearization lin)
    {
      if (lin == null) throw new ArgumentException("Linearization cannot be null");

      ILinearizationConcept? lc = lin.GetLinearizationConcept(con.ConceptID);
      // An entry in the linearization is returned as it is; otherwise the linearization parent
      // stands in.
      if (lc != null) return lc;

      return con.LinParent(lin.LinearizationID); //parent, uncodable intermediary or itself
    }

    /// <summary>
    /// 
    ///     This method is similar to GetLinearizationProjectionEntity but deliberatley different as it includes 
    ///     other specific fields of ICD-11 (Categories, and RUs)
    /// </summary>
    public static ILinearizationConcept? GetCodableLinearizationProjectionEntity(this ILinearizableConcept con, string linearizationId,
                                                                                 bool useDeeperUnspecifiedResidual = false)
    {
      ILinearizableOntology ots = (ILinearizableOntology)con.TheOntology;
      ILinearization? lin = ots.GetLinearization(linearizationId);

      if (lin == null) throw new ArgumentException("There is no linearization named as: " + linearizationId);

      return con.GetCodableLinearizationProjectionEntity(lin, useDeeperUnspecifiedResidual);
    }

    /// <summary>
    /// 
    ///     This method is similar to GetLinearizationProjectionEntity but deliberatley different as it includes 
    ///     other specific fields of ICD-11 (Categories, and RUs)
    /// </summary>
    public static ILinearizationConcept? GetCodableLinearizationProjectionEntity(this ILinearizableConcept con, ILinearization lin,
                                                                                 bool useDeeperUnspecifiedResidual=false)
    {
      if (lin == null) throw new ArgumentException("linerization cannot be null");

      ILinearizationConcept? lc = lin.GetLinearizationConcept(con.ConceptID);

      //Return the entry itself if it is a categoty or class with an RU
      if (lc != null)
      {
        // A category is codable itself; other class kinds are only codable through their
        // unspecified residual, otherwise null.
        if (lc.TheClassKind == ClassKind.Category)
        {
          if (useDeeperUnspecifiedResidual && lc.ResidualUnspecified != null) return lc.ResidualUnspecified;
        
          return lc;          
        }

        if (lc.ResidualUnspecified != null) return lc.ResidualUnspecified;
      
        return null;//otherwise                 
      }

      //Basicly stem and laterally split up stem codes ... No OT and  RU ... In ICD-11 specific
      if (con.IndexItemsCouldbeIgnoredFor(lin.LinearizationID, Language.EN, null)) return null;

      //Get the nearest codable one
      ILinearizationConcept? lp = con.LinParent(lin.LinearizationID);

      //Prevents nasty bugs
      if (lp == null) return null;

      //Deprecated versions later versions have either null residuals for categories or the residuals itself
      //One of the most idiosyctratic ICD-11 bugs
      if (lp.TheClassKind == ClassKind.Category && !lp.Children.Any()) return lp;

      //Gets an entity for "OT" or "RU" Classes
      bool linParetIsAuxiliary = con.IsAuxDescendant(lp, lin.LinearizationID);

      //In ICD-10 BM3, RuleExtensions.TS0000490 may not have "Rd unspecified" for some rules
      //The following condition seems to handle these cases properly
      if (!lp.TheConcept.IsOtherResidualSupressed() &&
          !linParetIsAuxiliary &&
          !con.PseudoLinearizationDescendants(lin.LinearizationID, PseudoLinearizationTypeEnum.BasedOnFoundationParents).Any(psd => lin.GetLinearizationConcept(psd.ConceptID)!=null))
        return lp.ResidualOther;

      // This branch returns the same as the next one; the auxiliary case falls through to it.
      if (!lp.TheConcept.IsUnspecifiedResidualSupressed() && linParetIsAuxiliary)
        return lp.ResidualUnspecified;
      
      if (!lp.TheConcept.IsUnspecifiedResidualSupressed())
        return lp.ResidualUnspecified;
      
      if (!lp.TheConcept.IsOtherResidualSupressed())
        return lp.ResidualOther;

      // With both residuals suppressed, only a category parent can stand in for the concept.
      if (lp.TheClassKind == ClassKind.Category) return lp;

      return null;
    }

    /// <summary>
    /// 
    /// To Be Factored into the upper class
    /// 
    /// </summary>
    private static bool IsAuxDescendant(this ILinearizableConcept con, ILinearizationConcept lp, string linearizationId)
    {
      bool isAux = false;
      
      //Legacy mode ...  parent
      ILinearizableConcept? desc;
      // A direct pseudo child of the parent is checked itself; otherwise the child of the parent
      // that lies on this concept's path is checked.
      if (con.PseudoLinearizationParent(linearizationId) == lp.TheConcept) //It is a child of the selected linearization parent
      {
        desc = con;
      }
      else //Main stem
      {
        desc = lp.TheConcept.PseudoLinearizationChildren(linearizationId, PseudoLinearizationTypeEnum.BasedOnFoundationParents)
                  .Intersect(con.PseudoLinearizationAncestors(linearizationId, PseudoLinearizationTypeEnum.BasedOnFoundationParents))
                  .FirstOrDefault();
      }

      if (desc == null) return false;

      ILinearizationSpec? sp = desc.GetLinearizationSpec(linearizationId);

      //ICD-11 specific uncodable descendants .... should be registered at LinearizationSpecs as auxiliary axis children, otherwise the following logic is broken.     
      if (sp != null && sp.IsAuxiliaryAxisChild) isAux = true;

      return isAux;
    }

    /// <summary>
    /// 
    ///     Depth is defined as the shortest distance to a root entity
    /// 
    /// </summary>
    public static int PseudoLinearizationDepth(this ILinearizableConcept con, string linearizationId, PseudoLinearizationTypeEnum plpType)
    {
      if (con.IsAPseudoLinearizationRootEntity(linearizationId)) return 0;

      // Assumes every non-root concept has a pseudo parent; a null parent would make the recursive
      // call fail.
      return PseudoLinearizationDepth(con.PseudoLinearizationParent(linearizationId, plpType)!, linearizationId, plpType) + 1;
    }
    #endregion

    #region TraverseInPseudoLinearization Methods
    /// <summary>
    /// 
    ///     List of all descendants (according to the psudolinearization hierarchy
    ///     
    /// </summary>
    public static IEnumerable<ILinearizableConcept> PseudoLinearizationDescendants(this ILinearizableConcept con, string linearizationId,
                                                                                   PseudoLinearizationTypeEnum plpType)
    {
      // Children are computed twice with no cache, once for the emptiness check and once for the
      // loop.
      if (!con.PseudoLinearizationChildren(linearizationId, plpType).Any())
        yield break;

      foreach (ILinearizableConcept ch in con.PseudoLinearizationChildren(linearizationId, plpType))
      {
        yield return ch;

        IEnumerable<ILinearizableConcept> cds = ch.PseudoLinearizationDescendants(linearizationId, plpType);

        foreach (ILinearizableConcept cd in cds)
        {
          yield return cd;
        }
      }
    }

    /// <summary>
    /// 
    ///     Children organized according to a linearization hierarchy
    ///     Cache is highly recommended for performance
    /// 
    /// </summary>
    public static IEnumerable<ILinearizableConcept> PseudoLinearizationChildrenOrg(this ILinearizableConcept con, string linearizationId,
                                                                                   PseudoLinearizationTypeEnum plpType,
                                                                                   Dictionary<ILinearizableConcept, IEnumerable<ILinearizableConcept>>? cache=null)
    {
      // Cache entries are keyed only by concept, so one dictionary must not be shared between
      // different linearization ids or parent types.
      if (cache!=null && cache.ContainsKey(con)) return cache[con];

      //Concept and depth difference relative to the first occurrence
      //For poly-hierarchies, this list may contain the domain concept in diffrent depth-levels with respect to the 
      //origin concept for which the conecpt is sought
      List<Tuple<IConcept, int>> rescache = new(); 

      foreach (Tuple<IConcept, int> cdepth in con.DescendantsWithDepth())
      {
        //Not childen in this hierarchy
        if (((ILinearizableConcept)cdepth.Item1).PseudoLinearizationParent(linearizationId, plpType) != con) continue;

        // In a poly-hierarchy the same child can be reached at several depths; only the shallowest
        // entry is kept.
        if (!rescache.Select(c => c.Item1).Contains(cdepth.Item1))
        {   
          rescache.Add(cdepth);
          continue;
        }

        //Normally it should not compare concepts for concept-based rather reference-based
        Tuple<IConcept, int> fc = rescache.Where(c => c.Item1 == cdepth.Item1).First();
    
        //If multi-hierarchy, take earlier one into account 
        if(fc.Item2 > cdepth.Item2)
        {
          rescache.Remove(fc);
          // Replacing moves the child to the end of the list, so the order of siblings follows the
          // replacement order, not foundation order.
          rescache.Add(cdepth);
        }
      }

      IEnumerable<ILinearizableConcept> res = rescache.Select(s => s.Item1).Cast<ILinearizableConcept>();
      
      //Caching
      if(cache!=null) cache.Add(con, res);     

      return res;
    }

    /// <summary>
    /// 
    ///     Children organized according to a linearization hierarchy: For huge ontologies performance stuff, someone have to review ICD-11 Foundation/Linearization usage
    ///     This revised method is nearly 100 times faster than the original one (PseudoLinearizationChildrenOrg). This may not be the optimal solution yet
    ///     Cache is highly recommended for performance
    /// 
    /// </summary>
    public static IEnumerable<ILinearizableConcept> PseudoLinearizationChildren(this ILinearizableConcept con, string linearizationId,
                                                                                PseudoLinearizationTypeEnum plpType,
                                                                                Dictionary<ILinearizableConcept, IEnumerable<ILinearizableConcept>>? cache=null)
    {
      // Same caching rule as PseudoLinearizationChildrenOrg: a cache belongs to one linearization
      // id and parent type.
      if (cache != null && cache.ContainsKey(con)) return cache[con];

      List<Tuple<IConcept, int>> rescache = new();

      //Process initial child concepts
      ProcessPseudoLinChildrenRecursive(con, con, linearizationId, plpType, 0, rescache);

      IEnumerable<ILinearizableConcept> res = rescache.Select(s => s.Item1).Cast<ILinearizableConcept>();

      //Caching
      if (cache != null) cache.Add(con, res);

      return res;
    }

    private static void ProcessPseudoLinChildrenRecursive(ILinearizableConcept baseCon, ILinearizableConcept con, string linearizationId,
                                                         PseudoLinearizationTypeEnum plpType, int depth, List<Tuple<IConcept, int>> rescache)
    {
      //Process child concepts recursively
      foreach (ILinearizableConcept child in con.Children)
        {
        //Not childen in this hierarchy
        if (child.PseudoLinearizationParent(linearizationId, plpType) != baseCon)
          {
            ProcessPseudoLinChildrenRecursive(baseCon, child, linearizationId, plpType, depth + 1, rescache);
            continue;
          }

        //May be worth to update the whole algorithm such as checking the "pseudo-uniqueness" or a sanity check for the linearization hierarchy, but this will increase setup time in that
        //way but also speed-up the runtime performance cause of no multipath related checks
        if (!rescache.Select(c => c.Item1).Contains(child))
        {
          rescache.Add(new Tuple<IConcept, int>(child, depth));
          continue;
        }

        //Normally it should not compare concepts for concept-based rather reference-based
        Tuple<IConcept, int> fc = rescache.Where(c => c.Item1 == child).First();

        //If multi-hierarchy, take earlier one into account 
        if (fc.Item2 > depth)
        {
          rescache.Remove(fc);
          // Same as the older method: a shallower repeat replaces the entry and moves it to the
          // end, which changes the rank.
          rescache.Add(new Tuple<IConcept, int>(child, depth));
        }
    }
  }

    /// <summary>
    /// 
    ///     Example:\"bodystructure,body structure\"|\"bodystructuretwo,body structure two\"|...
    /// </summary>
    public static string PseudoLinearizationLocationDependentLabel(this ILinearizableConcept con, string linearizationId, PseudoLinearizationTypeEnum plpType)
    {
      if (con.PseudoLinearizationParent(linearizationId, plpType) == null)
        return con.ConceptID; 

      // Labels join ConceptIDs from the root down with "|", so one concept placed under different
      // parents gets a different label each time.
      return con.PseudoLinearizationParent(linearizationId, plpType)!.PseudoLinearizationLocationDependentLabel(linearizationId, plpType)
                    + "|" + (con.ConceptID);
    }

    /// <summary>
    /// 
    ///     Traverse according to the linearization (Requires ILinearizableOntology)
    /// 
    /// </summary>
    public static IEnumerable<ILinearizableConcept> TraversePseudoLinearization(this ILinearizableOntology ont,
                                                                                string linearizationId, PseudoLinearizationTypeEnum plpType = PseudoLinearizationTypeEnum.BasedOnDeclaredLinearizationParents,
                                                                                Dictionary<ILinearizableConcept,IEnumerable<ILinearizableConcept>>? cache=null,
                                                                                bool includeNonLinRoot=true)
    {
      foreach (ILinearizableConcept c in ont.PseudoLinearizationRootConcepts(linearizationId,includeNonLinRoot))
      {
        // Retired or obsolete roots are skipped together with their whole subtree.
        if (c.RetiredOrObsolete) continue;

        yield return c;

        foreach (ILinearizableConcept d in c.TraverseRecursivePseudoLin(linearizationId, plpType,cache))
        {
          yield return d;
        }
      }
    }

    /// <summary>
    /// 
    ///     Traverse a subtree according to the linearization (Requires ILinearizableOntology)
    /// 
    /// </summary>
    public static IEnumerable<ILinearizableConcept> TraverseRecursivePseudoLin(this ILinearizableConcept c, string linearizationId,
                                                                              PseudoLinearizationTypeEnum plpType,                                                      
                                                                              Dictionary<ILinearizableConcept, IEnumerable<ILinearizableConcept>>? cache=null)
    {
      foreach (ILinearizableConcept child in c.PseudoLinearizationChildren(linearizationId, plpType, cache))
      {
        // Retired or obsolete children are skipped together with their whole subtree.
        if (child.RetiredOrObsolete) continue;

        yield return child;
        
        foreach (ILinearizableConcept r in child.TraverseRecursivePseudoLin(linearizationId, plpType, cache))
        {
          yield return r;
        }
      }      
    }

    /// <summary>
    /// 
    ///     A linearization may not have root entities so top-level linearization root entities should be determined artifially
    /// 
    /// </summary>
    public static IEnumerable<ILinearizableConcept> PseudoLinearizationRootConcepts(this ILinearizableOntology ont, string linearizationId,
                                                                                    bool includeNonLinRoot=true)
    {
      ILinearizableConcept? topRoot = ont.PseudoLinearizationTopRoot(linearizationId);

      // Without a configured top root the ontology's own roots are used and includeNonLinRoot has
      // no effect.
      if (topRoot == null) return ont.RootConcepts.Cast<ILinearizableConcept>();
      
      //Children of higher level hierarchy root 
      if (includeNonLinRoot) return topRoot.Children.Cast<ILinearizableConcept>();

      //Only consider those declared by the linearization
      ILinearization baseLin = ont.GetLinearization(linearizationId)!;
      // With includeNonLinRoot false, only children of the top root that the linearization lists
      // as its own roots are kept, matched by ConceptID.
      return topRoot.Children.Where(c => baseLin.RootConcepts.Select(r => r.ConceptID).Contains(c.ConceptID)).Cast<ILinearizableConcept>();
    }

    /// <summary>
    /// 
    ///     Higher level root entity that is the parent of linearization spesific roots
    ///     
    /// </summary>
    public static ILinearizableConcept? PseudoLinearizationTopRoot(this ILinearizableOntology ont, string linearizationId)
    {
      LinInfo? lin = LinearizationConfiguration.GetLinInfoByLinId(linearizationId); //These are implemented in OCTools for the time being

      if (lin == null) return null;

      // Casts with a null-forgiving operator, so a configured root id missing from the ontology
      // yields null despite the declared type.
      return (ILinearizableConcept)ont.GetConcept(lin.rootId)!;
    }

    public static bool IsAPseudoLinearizationRootEntity(this ILinearizableConcept con, string linearizationId)
    {
      // Uses the default includeNonLinRoot true, so every child of the configured top root counts
      // as a root.
      if (((ILinearizableOntology)con.TheOntology).PseudoLinearizationRootConcepts(linearizationId).Contains(con)) return true;

      return false;
    }
    #endregion
  }
}
