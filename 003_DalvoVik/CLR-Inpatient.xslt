<?xml version="1.0" encoding="utf-8"?>
<!-- Case-level report: the case-detail XML of a plug-in's casedetail action as HTML. The rules of
     each indicator go into the indicatorSubsetsContainer, their logic text in logicText spans
     (ifTrueText or ifFalseText after their result), which CaseLevelHtml turns into code-set links. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" omit-xml-declaration="no" indent="no" />
  <xsl:template match="/report">
    <div class="caseLevelReport">
      <h2><xsl:value-of select="@title" /></h2>
      <table class="caseDetails">
        <xsl:for-each select="casedetails/item">
          <tr><td><xsl:value-of select="attr" /></td><td><xsl:value-of select="value" /></td></tr>
        </xsl:for-each>
      </table>
      <xsl:for-each select="diagnoses|procedures">
        <h3><xsl:value-of select="@header" /></h3>
        <table class="codes">
          <xsl:for-each select="tr">
            <tr><xsl:for-each select="*"><td><xsl:value-of select="." /></td></xsl:for-each></tr>
          </xsl:for-each>
        </table>
      </xsl:for-each>
      <div class="indicatorSubsetsContainer">
        <xsl:for-each select="indicatorDataSetGroup/*">
          <h3><xsl:value-of select="@header" /></h3>
          <xsl:for-each select="tr[position() &gt; 1]">
            <div class="rule">
              <span class="ruleName"><xsl:value-of select="td" /></span>
              <span>
                <xsl:attribute name="class">logicText <xsl:choose><xsl:when test="contains(td2, 'True')">ifTrueText</xsl:when><xsl:otherwise>ifFalseText</xsl:otherwise></xsl:choose></xsl:attribute>
                <xsl:value-of select="td1" />
              </span>
              <span class="result"><xsl:value-of select="td2" /></span>
            </div>
          </xsl:for-each>
          <p class="caseResult"><xsl:value-of select="caseresult" /></p>
        </xsl:for-each>
      </div>
    </div>
  </xsl:template>
</xsl:stylesheet>
