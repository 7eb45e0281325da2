<?xml version="1.0" encoding="utf-8"?>
<!-- Classic case-level view of an emergency visit: the case details and each rule with its result as plain lines. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" indent="no" />
  <xsl:template match="/report">
    <div class="caseLevelReportClassic">
      <b><xsl:value-of select="@title" /></b>&lt;br/&gt;
      <xsl:for-each select="casedetails/item"><xsl:value-of select="attr" />&#160;<xsl:value-of select="value" />&lt;br/&gt;</xsl:for-each>
      <xsl:for-each select="indicatorDataSetGroup/*">
        <b><xsl:value-of select="@header" /></b>&lt;br/&gt;
        <xsl:for-each select="tr[position() &gt; 1]"><xsl:value-of select="td" />: <xsl:value-of select="td1" /> (<xsl:value-of select="td2" />)&lt;br/&gt;</xsl:for-each>
        <xsl:value-of select="caseresult" />&lt;br/&gt;
      </xsl:for-each>
    </div>
  </xsl:template>
</xsl:stylesheet>
